/*
 * Checks display names: a known product type maps to its model name, an unknown one to a generic
 * label, and a device name that is blank or repeats the model in any letter case is dropped.
 */
using MediaBridge.Models;
using Xunit;

namespace MediaBridge.Tests;

public class AppleDeviceInfoTests
{
    [Theory]
    [InlineData("iPhone14,2", "Anna's iPhone", "iPhone 13 Pro — Anna's iPhone")]
    [InlineData("iPhone99,9", "Anna's iPhone", "Apple iPhone — Anna's iPhone")]
    [InlineData("iPad13,18", "ipad (10th GENERATION)", "iPad (10th generation)")]
    [InlineData("iPhone14,2", " ", "iPhone 13 Pro")]
    public void DisplayName_ComesFromCatalogAndOmitsMissingOrRepeatedName(
        string productType, string deviceName, string expected)
    {
        Assert.Equal(expected, new AppleDeviceInfo("udid", productType, deviceName).DisplayName);
    }
}
