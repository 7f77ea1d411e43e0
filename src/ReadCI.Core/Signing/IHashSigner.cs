namespace ReadCI.Core.Signing;

/// <summary>Semnează un hash existent (deja calculat).</summary>
public interface IHashSigner
{
    /// <summary>
    /// Takes a digest that is already computed, so implementations must not hash it again before
    /// signing.
    /// </summary>
    byte[] SignHash(byte[] hash);
}
