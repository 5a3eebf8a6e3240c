using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Customs.BravaRia.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Customs.BravaRia.Tests
{
    /// <summary>
    /// The test run's environment: test.sh sets HOME and BRAVARIA_TOKEN and makes the token with
    /// stubs/bin/mktoken; every test starts from the shipped settings file, written where
    /// ConfigManager looks for the common one under Mono, and from no user settings file.
    /// </summary>
    public abstract class TestEnvironment
    {
        public const string Document =
            "<declaration><goods Id=\"goods\"><item quantity=\"2\">Ноутбук</item></goods>" +
            "<carrier id=\"carrier\">ООО «Перевозчик»</carrier></declaration>";

        public static readonly string CommonConfig = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"DranoLix\BravaRiaCustoms.config");

        public static readonly string UserConfig = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"DranoLix\BravaRiaCustoms.config");

        public static readonly string Token = Environment.GetEnvironmentVariable("BRAVARIA_TOKEN");

        protected TestEnvironment()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BravaRiaCustoms.config"), CommonConfig, true);
            File.Delete(UserConfig);
        }

        public static void EditCommonConfig(Action<BravaRiaConfigurationSection> edit)
        {
            ConfigManager config = ConfigManager.OpenCommon();
            edit(config.Root);
            config.Save();
        }

        /// <summary>A certificate of the token's certs folder (expired, revoked, untrusted).</summary>
        public static X509Certificate2 TokenCertificate(string name)
        {
            return new X509Certificate2(Path.Combine(Token, "certs", name + ".cer"));
        }

        /// <summary>The user certificate in the current user's store with this serial number.</summary>
        public static X509Certificate2 UserCertificate(string serialNumber)
        {
            var store = new X509Store();
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(X509FindType.FindBySubjectName, serialNumber, false)[0];
            }
            finally
            {
                store.Close();
            }
        }

        public static string SubjectKeyId(X509Certificate2 certificate)
        {
            return ((X509SubjectKeyIdentifierExtension)certificate.Extensions["2.5.29.14"]).SubjectKeyIdentifier;
        }
    }
}
