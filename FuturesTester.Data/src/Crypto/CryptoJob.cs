namespace FuturesTester.Data.Crypto;

public sealed partial record CryptoJob
{
    /// <summary>Whether the job loads trades for From–To; without a period it loads minutes only.</summary>
    public bool Trades => From is not null && To is not null;
}
