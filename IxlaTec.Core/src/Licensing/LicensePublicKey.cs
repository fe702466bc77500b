/*
 * Holds the license-signing public key as base64 of SubjectPublicKeyInfo DER, the form
 * LicenseKey.Verify takes; every read of Spki decodes a fresh array.
 */
namespace IxlaTec.Core.Licensing;

public static class LicensePublicKey
{
    /// <summary>Pribedex Marketing's license-signing public key (RSA 2048, SubjectPublicKeyInfo DER).</summary>
    public static byte[] Spki => Convert.FromBase64String(
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAu2lYHlAU9SB+kD1d1lHz80m8rU6LnvOMJD6f7th79Mcr9oEZmaIJaE7o6hIGByh4g30UbJhD7iFA97fLSgezt62uzYNDLIXKdd8rMdkdIusWPDaQw2K2FcKD0lgc1+1HtVB4QFSArA8F7bqm8STo3Fiqkr2S2EajSyeoscyaJjK1Gr8cL+ZWa+RXkbp63WN6JOqzmAfIDtquYFJphWTAfDa4wxrvNhFSddIWDuhIEXcc4gaAk7s91uwrOZwQLyg2ZMOT30pvjOQd5Scyujzb9uqWGsN/qwld4N7HqL5qLVtIX5/RojTFbDk4Vavwr7jImFJjaK6LA8u+Xak+ua00jQIDAQAB");
}
