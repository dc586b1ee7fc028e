using System;
using TweakDeck.Services;
using Xunit;

namespace TweakDeck.Tests;

public class WinTests
{
    // Debloat relies on a failed command throwing rather than returning a partial list.
    [Fact]
    public void Capture_ReturnsOutput_AndThrowsWithErrorTextOnFailure()
    {
        Assert.Equal("a\nb\n", Win.Capture("sh", "-c \"echo a; echo b\""));
        var error = Assert.Throws<InvalidOperationException>(() => Win.Capture("sh", "-c \"echo partial; echo denied >&2; exit 1\""));
        Assert.Equal("denied", error.Message);
    }
}
