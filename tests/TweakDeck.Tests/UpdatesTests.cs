using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TweakDeck.Services;
using Xunit;

namespace TweakDeck.Tests;

public class UpdatesTests
{
    [Fact]
    public void ReadManifest_RefusesPayloadSignedWithAnotherKey()
    {
        // The payload is well formed, so only the signature can cause the refusal.
        var asset = new { size = 10, sha256 = new string('a', 64) };
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { version = "9.0.0.0", name = "9.0", setup = asset, portable = asset });
        // The key is freshly generated, so it cannot be the one Updates checks against.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(otherKey.SignData(payload, HashAlgorithmName.SHA256)),
        });

        var error = Assert.Throws<InvalidDataException>(() => Updates.ReadManifest(envelope));
        Assert.Contains("signature", error.Message);
    }
}
