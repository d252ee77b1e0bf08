/*
 * Tests the licensing gates without a valid license: the device ID format, the refusal of missing
 * and forged license files, and how LicenseOrSlow and LicenseOrBlock methods behave. Gated
 * declares the gated methods with different Slow and LicenseDetail settings. Each test reads the
 * outcome through return values, timing and the captured OnMessage text.
 */
using ObdeLor;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The tests share License's and Interact's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdeLor.Tests
{
    [Feature(name = "Gated")]
    public class Gated
    {
        [LicenseOrSlow, Slow(timeout = 0, OnBadLicenseArgI = 0, OnBadLicenseArg = "replaced")]
        public static string Replaced(string s) => s;

        /// <summary>
        /// The test times this call and expects at least 300 ms, the sleep time set here.
        /// </summary>
        [LicenseOrSlow, Slow(timeout = 0, OnBadLicenseSleepTime = 300)]
        public static string Slowed(string s) => s;

        /// <summary>
        /// No timeout is given here, and the test expects the original argument back, unlike
        /// Replaced with timeout 0.
        /// </summary>
        [LicenseOrSlow, Slow(OnBadLicenseArgI = 0, OnBadLicenseArg = "replaced")]
        public static string InTrial(string s) => s;

        [LicenseOrBlock, LicenseDetail(trialMinutes = 0)]
        public static int Blocked() => 1;

        [LicenseOrBlock]
        public static int Allowed() => 2;
    }

    /// <summary>
    /// Has no Feature attribute, so its signature falls back to the lower-cased method name.
    /// </summary>
    public class Plain
    {
        public void DoWork()
        {
        }
    }

    public class LicenseTests
    {
        [Fact]
        public void CompileInfoReplacesThePlaceholder()
        {
            // The expected value begins with the assembly version, matching the form that
            // ModuleWeaver writes into marked getters.
            Assert.NotEqual("@---", Calvanex.ObdeLorInfo);
            Assert.StartsWith(typeof(License).Assembly.GetName().Version!.ToString(), Calvanex.ObdeLorInfo);
        }

        [Fact]
        public void DeviceIdIsStableHexAndPowerUpHashesIt()
        {
            string id = License.GetDeviceID();
            Assert.Matches("^[0-9A-F]{16}$", id);
            Assert.Equal(id, License.GetDeviceID());
            // PowerUp(id, 1) must equal the first 16 uppercase hex digits of SHA-1 over the ID's
            // UTF-8 bytes.
            string sha1 = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(id)));
            Assert.Equal(sha1.Substring(0, 16), License.PowerUp(id, 1));
        }

        [Fact]
        public void MissingOrForgedLicenseIsRefused()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string forged = Path.Combine(folder, "forged.dlic2");
            // Well-formed JSON with a zero-filled signature and hash, expected to be refused
            // exactly like the missing file.
            File.WriteAllText(forged, $$"""{"activator":"someone","functions":"00>pro","signature":"{{Convert.ToBase64String(new byte[256])}}","hash":"{{Convert.ToBase64String(new byte[32])}}"}""");
            string message = null;
            License.OnMessage = m => message = m;
            foreach (string path in new[] { Path.Combine(folder, "missing.dlic2"), forged })
            {
                message = null;
                var e = Assert.Throws<Exception>(() => License.LoadDeviceLicense(path));
                Assert.Equal("License file " + path + " not valid!", e.Message);
                Assert.StartsWith("No valid license for " + License.GetDeviceID(), message);
            }
            // After both refusals the license state reads Trial, from an Unknown source.
            Assert.Equal("Trial", License.Content);
            Assert.Equal("Unknown", License.Source);
        }

        [Fact]
        public void LicenseOrSlowReplacesTheArgumentOrSleepsOnceTheTimeoutIsPast()
        {
            Assert.Equal("replaced", Gated.Replaced("original"));
            var watch = Stopwatch.StartNew();
            Assert.Equal("original", Gated.Slowed("original"));
            Assert.True(watch.ElapsedMilliseconds >= 300);
            Assert.Equal("original", Gated.InTrial("original"));
        }

        [Fact]
        public void LicenseOrBlockBlocksOnceTheTrialIsOver()
        {
            string message = null;
            // Blocked has a zero-minute trial, so it must throw, and the message must name the
            // feature signature gated.
            License.OnMessage = m => message = m;
            Assert.Throws<Exception>(() => Gated.Blocked());
            Assert.Contains("gated", message);
            Assert.Equal(2, Gated.Allowed());
        }

        [Fact]
        public void SignatureIsTheFeatureNameElseTheMethodName()
        {
            Assert.Equal("gated", License.GetSignature(typeof(Gated).GetMethod(nameof(Gated.Allowed))!));
            Assert.Equal("dowork", License.GetSignature(typeof(Plain).GetMethod(nameof(Plain.DoWork))!));
        }
    }
}
