/*
 * Loads the WebToolz services shared secret and checks candidate values against it.
 * GetRequiredSharedSecret prefers the environment variable, falls back to the app setting, and
 * throws for a value under 32 characters. IsValidSharedSecret turns that throw into false, then
 * hashes both strings with SHA-256 and compares the digests.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Drarator.FlexibleFormz.WebToolzServices
{
	internal static class WebToolzServiceSecurity
	{
		private const int MinimumSharedSecretLength = 32;
		private const string SharedSecretEnvironmentVariable = "WEBTOOLZ_SERVICES_SHARED_SECRET";
		private const string SharedSecretSetting = "WebToolzServicesSharedSecret";

		internal static string GetRequiredSharedSecret()
		{
			var sharedSecret = Environment.GetEnvironmentVariable(SharedSecretEnvironmentVariable);
			// A whitespace-only environment value counts as unset, so the app setting is used
			// instead.
			if (string.IsNullOrWhiteSpace(sharedSecret))
			{
				sharedSecret = ConfigurationManager.AppSettings[SharedSecretSetting];
			}

			// A 31-character secret throws here, while 32 characters pass.
			if (string.IsNullOrWhiteSpace(sharedSecret) || sharedSecret.Length < MinimumSharedSecretLength)
			{
				throw new InvalidOperationException("The WebToolz services shared secret has not been configured securely.");
			}

			return sharedSecret;
		}

		internal static bool IsValidSharedSecret(string candidate)
		{
			if (string.IsNullOrEmpty(candidate))
			{
				return false;
			}

			string expectedSecret;
			try
			{
				expectedSecret = GetRequiredSharedSecret();
			}
			catch (InvalidOperationException)
			{
				// A missing or short configured secret makes every candidate invalid rather than
				// throwing.
				return false;
			}

			byte[] expectedHash;
			byte[] candidateHash;
			using (var sha256 = SHA256.Create())
			{
				expectedHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(expectedSecret));
				candidateHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(candidate));
			}

			// Both digests are 32 bytes, so no length check is needed, and the differences are
			// collected across all bytes rather than stopping at the first mismatch.
			var diff = 0;
			for (var i = 0; i < expectedHash.Length; i++)
			{
				diff |= expectedHash[i] ^ candidateHash[i];
			}
			return diff == 0;
		}
	}
}
