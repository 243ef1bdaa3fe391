/*
 * Creates a fresh state and verifier for one sign-in, each made from 32 random bytes, and derives
 * the challenge as the base64url SHA-256 of the verifier's ASCII bytes.
 */
using System;
using System.Security.Cryptography;

namespace Mineza.Launcher
{
  public sealed class Pkce
  {
    Pkce(string state, string verifier)
    {
      State = state;
      Verifier = verifier;
      Challenge = ChallengeFor(verifier);
    }

    public string State { get; }
    public string Verifier { get; }
    public string Challenge { get; }

    public static Pkce Create()
    {
      return new Pkce(RandomValue(), RandomValue());
    }

    public static string ChallengeFor(string verifier)
    {
      using (var sha = new SHA256Cng())
      {
        return Base64Url(sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(verifier)));
      }
    }

    public static string Base64Url(byte[] bytes)
    {
      // Base64 of 32 bytes is 44 characters ending in one =. Trimming it gives 43, and + and /
      // become - and _ so the value fits in a URL without escaping.
      return Convert.ToBase64String(bytes)
        .TrimEnd('=')
        .Replace('+', '-')
        .Replace('/', '_');
    }

    static string RandomValue()
    {
      var bytes = new byte[32];
      using (var rng = RandomNumberGenerator.Create())
      {
        rng.GetBytes(bytes);
      }
      return Base64Url(bytes);
    }
  }
}
