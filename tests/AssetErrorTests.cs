/*
 * Checks AssetError.IsOutOfDiskSpaceError against several errors. It holds for two particular
 * IOException HResults. It is false for a third IOException code, for a disk-full code carried by
 * a plain Exception, and for a null exception.
 */
using System;
using System.IO;
using MTGALauncher;
using Xunit;

public class AssetErrorTests
{
    [Fact]
    public void OnlyTheDiskFullIOExceptionsAreOutOfDiskSpace()
    {
        Assert.True(new AssetError(new IOException("full", -2147024857), "e").IsOutOfDiskSpaceError());
        Assert.True(new AssetError(new IOException("full", -2147024784), "e").IsOutOfDiskSpaceError());
        Assert.False(new AssetError(new IOException("other", -2147024864), "e").IsOutOfDiskSpaceError());
        // The HResult alone is not enough: the same value on an exception that is not an
        // IOException gives false.
        Assert.False(new AssetError(new Exception("x") { HResult = -2147024784 }, "e").IsOutOfDiskSpaceError());
        Assert.False(new AssetError(null, "e").IsOutOfDiskSpaceError());
    }
}
