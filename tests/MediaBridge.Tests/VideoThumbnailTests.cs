/*
 * Tests how a video thumbnail identity, built from a gallery item plus its catalog source
 * identity, decides which month folders to search. It also tests how that identity matches device
 * objects by folder, name, size and timestamps. Further tests cover video name detection and check
 * that the thumbnail worker entry point declines argument lists not shaped for it.
 */
using MediaBridge.Models;
using MediaBridge.Services;
using Xunit;

namespace MediaBridge.Tests;

public class VideoThumbnailTests
{
    private static readonly DateTimeOffset ItemDate = new(2024, 3, 15, 10, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset CaptureDate = new(2024, 1, 31, 23, 0, 0, TimeSpan.Zero);

    // A gallery video whose catalog identity adds another name, size and capture date.
    private static VideoThumbnailIdentity Identity() =>
        VideoThumbnailIdentity.From(new GalleryMediaItem("/DCIM/100APPLE/IMG_0001.MOV", 1000, ItemDate)
        {
            SourceIdentity = new GallerySourceIdentity("IMG_0001.MOV", "ORIGINAL.MOV", 2000, [CaptureDate])
        });

    /// <summary>
    /// With an item date in March and a capture date in January, accepted folders run from one
    /// month before January to one month after March; a bare month or a non-month name is refused.
    /// </summary>
    [Theory]
    [InlineData("202403_a", true)]
    [InlineData("202402_b", true)]
    [InlineData("202404_c", true)]
    [InlineData("202312_a", true)]
    [InlineData("202401_a", true)]
    [InlineData("202405_a", false)]
    [InlineData("202311_a", false)]
    [InlineData("202403", false)]
    [InlineData("DCIM", false)]
    [InlineData("100APPLE", false)]
    public void MayUseFolder_AcceptsMonthFoldersAroundEveryIdentityDate(string folder, bool expected)
    {
        Assert.Equal(expected, Identity().MayUseFolder(folder));
    }

    /// <summary>
    /// Either name matches in any letter case, and either size matches independently of the name,
    /// while timestamps may differ by one second but not by two.
    /// </summary>
    [Theory]
    [InlineData("202403_a", "img_0001.mov", 1000UL, 0, true)]
    [InlineData("202403_a", "original.MOV", 2000UL, 0, true)]
    [InlineData("202403_a", "IMG_0001.MOV", 2000UL, 1, true)]
    [InlineData("202403_a", "IMG_0001.MOV", 1000UL, -1, true)]
    [InlineData("202403_a", "IMG_0001.MOV", 1000UL, 2, false)]
    [InlineData("202403_a", "IMG_0002.MOV", 1000UL, 0, false)]
    [InlineData("202403_a", "IMG_0001.MOV", 999UL, 0, false)]
    [InlineData("202406_a", "IMG_0001.MOV", 1000UL, 0, false)]
    public void Matches_NeedsFolderNameSizeAndDate(string folder, string name, ulong size, int seconds, bool expected)
    {
        var identity = Identity();

        // The item date given as UTC and the capture date as local time without a kind.
        DateTime[] dates =
        [
            ItemDate.UtcDateTime.AddSeconds(seconds),
            DateTime.SpecifyKind(CaptureDate.LocalDateTime.AddSeconds(seconds), DateTimeKind.Unspecified)
        ];

        Assert.Equal(expected, identity.Matches(folder, name, size, dates));
    }

    [Fact]
    public void Matches_RefusesObjectsWithoutDates()
    {
        Assert.False(Identity().Matches("202403_a", "IMG_0001.MOV", 1000, []));
    }

    [Theory]
    [InlineData("IMG_0001.MOV", true)]
    [InlineData("clip.mp4", true)]
    [InlineData("IMG_0001.JPG", false)]
    [InlineData("IMG_0001.AAE", false)]
    public void IsVideoName_FollowsGalleryVideoKind(string name, bool expected)
    {
        Assert.Equal(expected, VideoThumbnailIdentity.IsVideoName(name));
    }

    [Theory]
    [InlineData()]
    [InlineData("--mediabridge-video-thumbnail-worker")]
    [InlineData("--mediabridge-video-thumbnail-worker", "udid", "extra")]
    [InlineData("--mediabridge-shell-delete-worker", "udid")]
    public void TryRun_OtherArguments_ReturnsFalse(params string[] args)
    {
        // None of these lists is the thumbnail flag followed by exactly one argument, and each one
        // leaves exitCode at 0.
        Assert.False(VideoThumbnailWorker.TryRun(args, out var exitCode));
        Assert.Equal(0, exitCode);
    }
}
