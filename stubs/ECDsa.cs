/*
 * Stand-in for the platform's System.Security.Cryptography.ECDsa, which Mono leaves unimplemented
 * (ECDsa.Create(ECParameters) throws NotImplementedException there). It has only what
 * Updater.Verify calls and verifies for real through BouncyCastle: a named curve's public point,
 * a SHA-256 hash of the data and the 64-byte r‖s signature. Compiled into the launcher only off
 * Windows.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography;

public sealed class ECDsa : IDisposable
{
	readonly ECPublicKeyParameters _key;

	ECDsa(ECPublicKeyParameters key) { _key = key; }

	public static ECDsa Create(ECParameters parameters)
	{
		X9ECParameters curve = ECNamedCurveTable.GetByOid(new DerObjectIdentifier(parameters.Curve.Oid.Value));
		var point = curve.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y));
		return new ECDsa(new ECPublicKeyParameters(point, new ECDomainParameters(curve)));
	}

	public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
	{
		if (hashAlgorithm != HashAlgorithmName.SHA256 || signature.Length != 64) return false;
		byte[] hash;
		using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
		var signer = new ECDsaSigner();
		signer.Init(false, _key);
		return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
	}

	public void Dispose() { }
}
