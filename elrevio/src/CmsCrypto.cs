/*
 * Provides CMS/PKCS#7 signing and envelope encryption on top of System.Security.Cryptography.Pkcs.
 * CmsValidator signs content with its home certificate, using SHA-256 unless changed, and checks
 * signed blobs; its static members validate any signed blob and return the embedded content.
 * CmsCodec stacks the two layers: Enclose signs first and then encrypts for the recipient
 * certificate, and Disclose reverses that order. Errors are rethrown as plain Exceptions whose
 * message chains the class prefix, a stage prefix and the inner message, so the inner exception
 * object is not kept.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace elrevio
{
	public class CmsValidator
	{
		/// <summary>
		/// These prefixes are concatenated, so a failed Validate reports the failure prefix, then
		/// the validation prefix, then the library message.
		/// </summary>
		public const string ErrorMessageFailure = "CMS/PKCS#7 validator failure: ";
		public const string ErrorMessageValidationFailure = "Signed content validation failure: ";
		public const string ErrorMessageVerificationFailure = "Signed content verification failure: ";
		public const string ErrorMessageOriginateFailure = "Signed content origination failure: ";

		public const string OidSHA1 = "1.3.14.3.2.26";
		public const string OidSHA1FriendlyName = "sha1";
		public const string OidSHA256 = "2.16.840.1.101.3.4.2.1";
		public const string OidSHA256FriendlyName = "sha256";
		public const string OidSHA384 = "2.16.840.1.101.3.4.2.2";
		public const string OidSHA384FriendlyName = "sha384";
		public const string OidSHA512 = "2.16.840.1.101.3.4.2.3";
		public const string OidSHA512FriendlyName = "sha512";

		/// <summary>
		/// Decodes into the caller's container so the caller can read ContentInfo afterwards.
		/// CheckSignature takes the inverse flag because its argument means "verify signature
		/// only", so passing true for fCertifcateVerification turns certificate validation on.
		/// </summary>
		public static void Validate(byte[] signedContent, SignedCms cmsContainer, bool fCertifcateVerification)
		{
			try
			{
				cmsContainer.Decode(signedContent);
				cmsContainer.CheckSignature(!fCertifcateVerification);
			}
			catch (Exception ex)
			{
				throw new Exception($"{ErrorMessageFailure}{ErrorMessageValidationFailure}{ex.Message}");
			}
		}

		/// <summary>
		/// Boolean wrapper around Validate: any decode or check failure becomes false and the
		/// reason is discarded.
		/// </summary>
		public static bool Verify(byte[] signedContent, bool fCertifcateVerification)
		{
		    try
			{
				Validate(signedContent, new SignedCms(), fCertifcateVerification);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns the embedded content of a valid signed blob. A Validate error is wrapped again
		/// here, so its message starts with ErrorMessageFailure twice.
		/// </summary>
		public static byte[] Originate(byte[] signedContent, bool fCertifcateVerification)
		{
			try
			{
				SignedCms cmsContainer = new SignedCms();
				Validate(signedContent, cmsContainer, fCertifcateVerification);
				return cmsContainer.ContentInfo.Content;
			    }
			catch (Exception ex)
			{
				throw new Exception($"{ErrorMessageFailure}{ex.Message}");
			}
		}

		public static MemoryStream OriginateToStream(byte[] signedContent, bool fCertifcateVerification)
		{
			return new MemoryStream(Originate(signedContent, fCertifcateVerification));
		}

		/// <summary>
		/// SHA-256 is the default digest; digestAlgo can be replaced before calling Sign.
		/// </summary>
		public CmsValidator(X509Certificate2 securedCertificate)
		{
			this.homeCertificate = securedCertificate;
			this.digestAlgo = new Oid(OidSHA256);
		}

		/// <summary>
		/// Loads a password-protected certificate blob. It needs a private key for Sign and for
		/// CmsCodec.Decode. Load errors are rewrapped with the failure prefix.
		/// </summary>
		public CmsValidator(byte[] securedCertificate, string certificateSecret)
		{
			try
			{
				this.homeCertificate = new X509Certificate2(securedCertificate, certificateSecret);
				this.digestAlgo = new Oid(OidSHA256);
			}
			catch (Exception ex)
			{
				throw new Exception($"{ErrorMessageFailure}{ex.Message}");
			}
		}

		public X509Certificate2 homeCertificate { get; set; }

		public Oid digestAlgo { get; set; }

		/// <summary>
		/// Builds an attached signature (the false argument means not detached) over a data-typed
		/// ContentInfo. It names the signer by issuer and serial number and embeds only the end
		/// certificate; the true argument to ComputeSignature selects silent mode, so no key prompt
		/// is shown.
		/// </summary>
		public virtual byte[] Sign(byte[] originalContent)
		{
			try
			{
				SignedCms cmsContainer = new SignedCms(SubjectIdentifierType.IssuerAndSerialNumber,
					new ContentInfo(new Oid(CmsCodec.OidData), originalContent), false);
				cmsContainer.ComputeSignature(new CmsSigner(homeCertificate) 
					{ DigestAlgorithm = digestAlgo, IncludeOption = X509IncludeOption.EndCertOnly }, true);
				return cmsContainer.Encode();
			}
			catch (Exception ex)
			{
				throw new Exception($"{ErrorMessageFailure}{ErrorMessageOriginateFailure}{ex.Message}");
			}
		}

		/// <summary>
		/// Checks only the signature (true means no certificate validation) and returns the
		/// embedded content. Unlike the static pair, library exceptions escape here without being
		/// wrapped.
		/// </summary>
		public virtual byte[] Verify(byte[] signedContent)
		{
			SignedCms cmsContainer = new SignedCms();
			cmsContainer.Decode(signedContent);
			cmsContainer.CheckSignature(true);
			return cmsContainer.ContentInfo.Content;
		}

		public virtual MemoryStream SignToStream(byte[] originalContent)
		{
			return new MemoryStream(Sign(originalContent));
		}
	}

	public class CmsCodec
	{
		public const string ErrorMessageFailure = "CMS/PKCS#7 codec failure: ";
		public const string ErrorMessageEncodingFailure = "Content encoding (encryption) failure: ";
		public const string ErrorMessageDecodingFailure = "Content decoding (decryption) failure: ";
		public const string ErrorMessageContentSecurityFailure = "Content security failure: ";

		/// <summary>
		/// Label passed to CryptoHelper.Bin2Pem, giving BEGIN CMS / END CMS framing.
		/// </summary>
		public const string PemMarginCms = "CMS";

		public const string OidData = "1.2.840.113549.1.7.1";
		public const string OidDataFriendlyName = "data";
		public const string OidDigestedData = "1.2.840.113549.1.7.5";
		public const string OidDigestedDataFriendlyName = "digestedData";
		public const string OidEncryptedData = "1.2.840.113549.1.7.6";
		public const string OidEncryptedDataFriendlyName = "encryptedData";
		public const string OidEnvelopedData = "1.2.840.113549.1.7.3";
		public const string OidEnvelopedDataFriendlyName = "envelopedData";
		public const string OidHashedData = "1.2.840.113549.1.7.5";
		public const string OidHashedDataFriendlyName = "hashedData";
		public const string OidSignedEnvelopedData = "1.2.840.113549.1.7.4";
		public const string OidSignedEnvelopedDataFriendlyName = "signedAndEnvelopedData";
		public const string OidSignedData = "1.2.840.113549.1.7.2";
		public const string OidSignedDataFriendlyName = "signedData";

		//// -==== Certificate/Key Algorithm ==== --
		public const string OidAlgoRSADESEde3Cbc = "1.2.840.113549.3.7";
		public const string OidAlgoRSA = "1.2.840.113549.1.1.1";
		public const string OidAlgoX957Dsa = "1.2.840.10040.4.1";
		public const string OidAlgoAES256Cbc = "2.16.840.1.101.3.4.1.42";

		//// -==== Signature Algorithm ==== --
		public const string OidSHA1WithRSAEncryption = "1.2.840.113549.1.1.5";
		public const string OidSHA256WithRSAEncryption = "1.2.840.113549.1.1.11";

		public static string Bin2Pem(byte[] content, bool fWrapLine)
		{
			return CryptoHelper.Bin2Pem(PemMarginCms, content, fWrapLine);
		}

		/// <summary>
		/// The home blob needs its secret, and the recipient blob is a public certificate. These
		/// two certificate constructors run before the other constructor's try block, so their
		/// errors are not rewrapped.
		/// </summary>
		public CmsCodec(byte[] homeSecuredCertificate, string certificateSecret, byte[] recipientX509Certificate) :
			this(new X509Certificate2(homeSecuredCertificate, certificateSecret),
				new X509Certificate2(recipientX509Certificate))
		{	}

		public CmsCodec(X509Certificate2 homeSecuredCertificate, X509Certificate2 recipientX509Certificate)
		{
			try
			{
				// Content is enveloped with AES-256-CBC.
				AlgoIdent = new AlgorithmIdentifier(new Oid(OidAlgoAES256Cbc));
				Validator = new CmsValidator(homeSecuredCertificate);
				Recipient = new CmsRecipient(recipientX509Certificate);
			}
			catch (Exception ex)
			{
				throw new Exception($"{ErrorMessageFailure}{ex.Message}");
			}
		}

		public AlgorithmIdentifier AlgoIdent { get; set; }

		public CmsValidator Validator { get; set; }

		public CmsRecipient Recipient { get; set; }

		public byte[] Encode(byte[] source)
		{
			try
			{
				// The envelope is addressed to the single Recipient, so only the holder of that
				// certificate's private key can open it.
				EnvelopedCms cmsContainer = new EnvelopedCms(new ContentInfo(new Oid(OidData), source), AlgoIdent);
				cmsContainer.Encrypt(Recipient);
				return cmsContainer.Encode();
			}
			catch (Exception ex)
			{
				throw new Exception($"{ErrorMessageFailure}{ErrorMessageEncodingFailure}{ex.Message}");
			}
		}

		public byte[] Decode(byte[] source)
		{
			try
			{
				EnvelopedCms cmsContainer = new EnvelopedCms();
				cmsContainer.Decode(source);
				// The home certificate is passed as an extra store, so its private key is used
				// without the certificate being installed.
				cmsContainer.Decrypt(new X509Certificate2Collection(new X509Certificate2[] { Validator.homeCertificate }));
				return cmsContainer.ContentInfo.Content;
			}
			catch (Exception ex)
			{
				throw new Exception($"{ErrorMessageFailure}{ErrorMessageDecodingFailure}{ex.Message}");
			}
		}

		/// <summary>
		/// Sign-then-encrypt: the signed CMS blob becomes the plaintext of the envelope, so
		/// Disclose must decrypt before it can verify.
		/// </summary>
		public byte[] Enclose(byte[] sourceBytes)
		{
			try
			{
				return Encode(Validator.Sign(sourceBytes));
			}
			catch (Exception ex)
			{
				throw new Exception($"{ErrorMessageContentSecurityFailure}{ex.Message}");
			}
		}

		/// <summary>
		/// Returns the original content only when decryption and the signature check both succeed.
		/// Failures carry the content security prefix in front of the nested messages.
		/// </summary>
		public byte[] Disclose(byte[] sourceBytes)
		{
			try
			{
				return Validator.Verify(Decode(sourceBytes));
			}
			catch (Exception ex)
			{
				throw new Exception($"{ErrorMessageContentSecurityFailure}{ex.Message}");
			}
		}
	}
}
