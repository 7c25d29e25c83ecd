/*
 * Provides a SymmetricAlgorithm that is also its own ICryptoTransform, with 128-bit key and block
 * sizes. Output byte i is the input byte XORed with Key[IV[i mod IV length] mod key length], so
 * one transform serves both directions. CreateEncryptor and CreateDecryptor both load the given
 * key and IV and return this same instance.
 */
using System;
using System.Security.Cryptography;

sealed class XorCipher : SymmetricAlgorithm, ICryptoTransform
{
    private RandomNumberGenerator __rand;

    public XorCipher()
    {
        this.__rand = RandomNumberGenerator.Create();
        this.LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
        this.KeySize = 128;
        this.LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
        this.BlockSize = 128;
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
        byte[] key = this.Key;
        // Copies rgbKey over the current key: a shorter array leaves the trailing current bytes in
        // place, and a longer one makes CopyTo throw.
        rgbKey.CopyTo(key, 0);
        this.Key = key;
        byte[] iv = this.IV;
        rgbIV.CopyTo(iv, 0);
        this.IV = iv;

        return this;
    }

    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
        byte[] key = this.Key;
        rgbKey.CopyTo(key, 0);
        this.Key = key;
        byte[] iv = this.IV;
        rgbIV.CopyTo(iv, 0);
        this.IV = iv;

        return this;
    }

    public override void GenerateIV()
    {
        byte[] tmp = new byte[16];
        this.__rand.GetBytes(tmp);

        this.IV = tmp;
    }

    public override void GenerateKey()
    {
        byte[] tmp = new byte[16];
        this.__rand.GetBytes(tmp);

        this.Key = tmp;
    }

    #region ICryptoTransform Members
    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        int keylen = this.Key.Length;

        for (int i = 0; i < inputCount; i++)
        {
            // The index restarts at 0 on every call, so the key-byte pattern depends only on
            // position within the call. Example: IV[0] = 20 with a 16-byte key selects Key[4].
            int keystr = this.IV[i % (this.IV.Length)];
            outputBuffer[i + outputOffset] = (byte)(inputBuffer[i + inputOffset] ^ this.Key[keystr % keylen]);
        }

        return inputCount;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        // Uses the same byte transform into a new array of inputCount bytes; zero input gives an
        // empty array.
        byte[] returner = new byte[inputCount];
        this.TransformBlock(inputBuffer, inputOffset, inputCount, returner, 0);
        return returner;
    }

    public bool CanReuseTransform
    {
        get { return true; }
    }

    public bool CanTransformMultipleBlocks
    {
        get { return true; }
    }

    public int InputBlockSize
    {
        // TransformBlock still accepts any count, not only multiples of 16.
        get { return 16; }
    }

    public int OutputBlockSize
    {
        get { return 16; }
    }
    #endregion
}
