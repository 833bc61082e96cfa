/*
 * Hash algorithm to compute; MD5 is zero, so the default.
 */
namespace AIFileAssistant.Core.Models;

public enum HashAlgorithmType
{
    MD5 = 0,
    SHA1,
    SHA256,
    SHA512,
}
