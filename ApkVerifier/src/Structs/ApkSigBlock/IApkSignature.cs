namespace ApkVerifier.Structs.ApkSigBlock
{
    /// <summary>
    /// A interface representing a block 
    /// </summary>
    public interface IApkSignature
    {
        /// <summary>
        /// Serializes signed data
        /// </summary>
        /// <returns></returns>
        SignedData SerializeSignedData();
        /// <summary>
        /// Serializes signature data
        /// </summary>
        /// <returns></returns>
        Signature SerializeSignatures();
        /// <summary>
        /// Gets the Public Key in DER bytes
        /// </summary>
        /// <returns>bytes of Pubic Key</returns>
        byte[] GetPublicKey();
        /// <summary>
        /// Gets Friendly name of packed structs
        /// </summary>
        /// <returns>Name</returns>
        string GetName();
    }
}
