namespace ReadCI.Core.Signing;

/// <summary>
/// A failure that is about the card as a whole rather than about one document:
/// it was removed, its PIN locked, the reader dropped. Signatures already written
/// stand; the rest of the batch should not be attempted.
/// </summary>
public sealed class CardException(string message, bool stopsBatch = true) : Exception(message)
{
    /// <summary>
    /// False marks a card failure that still lets the remaining documents of the batch be
    /// attempted.
    /// </summary>
    public bool StopsBatch { get; } = stopsBatch;
}
