using System;
using System.Security.Cryptography;
using System.Text;

// AES (CBC, PKCS7) with the game's fixed key, for the secrets kept in the code (the backend token):
// the text is the Base64 of the cipher bytes of the UTF-8 text.
public class SimpleAES
{
	private static readonly byte[] key = {
		50, 162, 112, 39, 44, 69, 107, 50, 69, 235, 49, 158, 62, 121, 175, 157,
		225, 94, 184, 162, 244, 114, 213, 101, 65, 107, 28, 173, 237, 182, 79, 193 };
	private static readonly byte[] vector = {
		146, 64, 191, 111, 23, 3, 113, 119, 231, 121, 251, 112, 79, 32, 114, 156 };

	private static SimpleAES instance;
	public static SimpleAES Instance
	{
		get
		{
			if (instance == null)
			{
				instance = new SimpleAES();
			}
			return instance;
		}
	}

	private Aes aes;

	/// <summary>
	/// The key and IV never change, so equal text always gives equal cipher text.
	/// </summary>
	private SimpleAES()
	{
		aes = Aes.Create();
		aes.Key = key;
		aes.IV = vector;
		aes.Mode = CipherMode.CBC;
		aes.Padding = PaddingMode.PKCS7;
	}

	// Text that is not cipher text of this key (a token kept in clear) is returned as it is.
	public string DecryptString(string in_encryptedText)
	{
		try
		{
			byte[] encryptedBytes = Convert.FromBase64String(in_encryptedText);
			// A new decryptor per call, disposed after use. The shared Aes object only holds the
			// settings.
			using (ICryptoTransform decryptor = aes.CreateDecryptor())
			{
				// Removes the PKCS7 padding. Bad padding throws CryptographicException.
				return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length));
			}
		}
		catch (FormatException)
		{
			return in_encryptedText;
		}
		catch (CryptographicException)
		{
			return in_encryptedText;
		}
	}
}
