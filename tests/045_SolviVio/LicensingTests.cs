using System;
using System.IO;
using System.Security.Cryptography;
using Fix.Jalvera.Quateza.Common;
using SolviVio;
using Xunit;

namespace Tests.Licensing
{
	public class LicensingTests
	{
		/// <summary>
		/// Options that grant everything grant nothing through LicensedFeatures when the licence folder holds no licence, an
		/// unsigned one, or a package whose signature does not match (edited, or signed elsewhere).
		/// </summary>
		[Theory]
		[InlineData("missing")]
		[InlineData("unsigned")]
		[InlineData("edited")]
		public void RefusedLicenceGrantsNothing(string kind)
		{
			string dir = Path.Combine(Path.GetTempPath(), "lic_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			LicensedOptions.LicensePath = dir;
			var options = new IxrinixLicensedOptions { Wifi = true, MultiSite = true, ExpirationDate = DateTime.Now.AddYears(1),
				MACAddress = LicensedOptions.GenerateHardwareSignature().MACAddress, HardDriveSerial = "HD", ProcessorSerial = "CPU" };
			if (kind == "unsigned")
				options.Save(Path.Combine(dir, LicensedOptions.LicenseFile));
			if (kind == "edited")
			{
				string package = LicensedOptions.GenerateLicensePackage("127.0.0.1", options, new DSACryptoServiceProvider());
				File.Move(package, Path.Combine(dir, Path.GetFileName(package)));
			}

			Assert.False(options.ProcessLicenseFile(false));
			var features = new LicensedFeatures(options);
			Assert.False(features.IsWifiEnabled || features.IsMultiSiteEnabled);
			if (kind == "edited") // the package was opened and set aside
				Assert.True(File.Exists(Path.Combine(dir, LicensedOptions.LicenseSignature)) && File.Exists(Path.Combine(dir, "License_127_0_0_1.old")));
		}

		[Fact]
		public void LicenceRequestIsWritten()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".req");
			var hardware = LicensedOptions.GenerateHardwareSignature();
			Assert.False(LicensedOptions.GenerateLicenseRequest(file, null, hardware));
			Assert.True(LicensedOptions.GenerateLicenseRequest(file, new LicenseCustomerInformation { CompanyName = "Acme" }, hardware));
			var request = new LicenseRequest(file);
			Assert.Equal("Acme", request.CustomerInformation.CompanyName);
			Assert.Equal(hardware.MACAddress, request.HardwareInformation[0].MACAddress);
		}
	}
}
