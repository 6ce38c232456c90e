using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>
/// Decrypts one 8-byte Blowfish block at a time under a fixed key. The chaining of the blocks is
/// left to ReplayTimeline.
/// </summary>
internal sealed class ReplayBlowfish
{
    private readonly BlowfishEngine engine = new BlowfishEngine();

    internal ReplayBlowfish(byte[] key)
    {
        engine.Init(false, new KeyParameter(key));
    }

    internal void DecryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset)
    {
        engine.ProcessBlock(input, inputOffset, output, outputOffset);
    }
}
