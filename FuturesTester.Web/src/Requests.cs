using FuturesTester.Data;

namespace FuturesTester.Web;

/// <summary>Request payload for starting a parameter discovery sweep.</summary>
/// <param name="Strategy">Strategy identifier.</param>
/// <param name="Root">Data root folder.</param>
/// <param name="From">Lower bound for period ids.</param>
/// <param name="To">Upper bound for period ids.</param>
/// <param name="Settings">Engine setting overrides (key → value).</param>
/// <param name="Accounts">List of account states.</param>
/// <param name="Cores">Worker count.</param>
/// <param name="Started">Timestamp of when the client started this sweep.</param>
/// <param name="Journal">Name for the run journal.</param>
public sealed record DiscoveryRequest(
	string Strategy,
	string? Root = null,
	string? From = null,
	string? To = null,
	System.Collections.Generic.Dictionary<string, string>? Settings = null,
	System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>? Accounts = null,
	int? Cores = null,
	string? Started = null,
	string? Journal = null);

/// <summary>Request payload for appending jobs to the sweep queue.</summary>
/// <param name="Strategies">Strategy identifiers to queue.</param>
/// <param name="Roots">Data root folders.</param>
/// <param name="From">Lower bound for period ids.</param>
/// <param name="To">Upper bound for period ids.</param>
/// <param name="Settings">Engine setting overrides (key → value).</param>
/// <param name="Accounts">Account states.</param>
/// <param name="Cores">Worker count.</param>
public sealed record QueueAddRequest(
	System.Collections.Generic.List<string>? Strategies = null,
	System.Collections.Generic.List<string>? Roots = null,
	string? From = null,
	string? To = null,
	System.Collections.Generic.Dictionary<string, string>? Settings = null,
	System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>? Accounts = null,
	int? Cores = null);

/// <summary>A scheduled discovery sweep: a time trigger plus the sweep recipe.</summary>
public sealed record DiscoverySchedule(
	bool Enabled = false,
	string Time = "02:00",
	DiscoveryRequest? Request = null,
	string? LastRunDate = null,
	System.Collections.Generic.List<DiscoveryRequest>? Requests = null)
{
	/// <summary>Effective list of discovery jobs to fire; prefers <see cref="Requests"/> when set,
	/// falls back to a single-element list wrapping <see cref="Request"/>.</summary>
	public System.Collections.Generic.IReadOnlyList<DiscoveryRequest> Jobs =>
		Requests is { Count: > 0 } r ? r : Request is { } single ? new System.Collections.Generic.List<DiscoveryRequest> { single } : new System.Collections.Generic.List<DiscoveryRequest>();
}
