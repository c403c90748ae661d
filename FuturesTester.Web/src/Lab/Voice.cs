/*
 * Records carrying voice note text, both as a request and as stored notes.
 */
namespace FuturesTester.Web.Lab;

public sealed record LabVoiceTextRequest(string Text);
public sealed record LabVoiceNote(long Id, string Key, string Name, string Text, long Created);
