using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    /// <summary>The licence check: a note signed with the master key keeps the mod on; without one it is switched off.</summary>
    public static class License
    {
        // The master public key (ECDSA P-256, SubjectPublicKeyInfo); licences are signed with its private half (SHA-256).
        private const string MasterPublic =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzeZznCQ6rsa+UmouhFe8j0zba2WAxYayKzVxULgMnjGooF3/3oAaxl0zsfnTY55D9IQ+JUszkYI1EIfxPFE5FA==";

        /// <summary>Set by the test assembly alone: Install then takes the mod as licensed.</summary>
        internal static bool s_assumeLicensedForTests;

        public static bool Active { get; private set; }
        public static string Status { get; private set; } = "not checked yet";

        /// <summary>The licence file: the note on the first line, its signature (base64) on the second.</summary>
        public static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".license");

        /// <summary>Where this machine keeps the master private key (PEM), if it has it.</summary>
        private static string MasterKeyFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".selnovia", "master-key.pem");

        /// <summary>Checks the licence; without a valid one removes the mod's patches and disables the plugin.</summary>
        public static void Install(GameObject host, Harmony harmony)
        {
            Active = s_assumeLicensedForTests || Check();
            if (s_assumeLicensedForTests) Status = "licensed for tests";
            if (Active)
            {
                Plugin.Log.LogInfo("Selnovia is " + Status + ".");
                return;
            }
            harmony.UnpatchAll(harmony.Id);
            host.GetComponent<Plugin>().enabled = false;
            Plugin.Log.LogWarning("Selnovia is switched off: " + Status + ".");
        }

        /// <summary>Reads the licence file and verifies its signature against the master public key.</summary>
        private static bool Check()
        {
            string path = FilePath;
            if (!File.Exists(path))
            {
                Status = "no licence file at " + path;
                return false;
            }
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 2 || !Verify(lines[0], lines[1].Trim()))
            {
                Status = "the licence's signature does not match";
                return false;
            }
            Status = "licensed to " + lines[0];
            return true;
        }

        private static bool Verify(string note, string signature)
        {
            try
            {
                using (ECDsa key = ECDsa.Create())
                {
                    key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(MasterPublic), out _);
                    return key.VerifyData(Encoding.UTF8.GetBytes(note), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
                }
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>The master private key file on this machine, or null.</summary>
        public static string MasterPrivatePath() => File.Exists(MasterKeyFile) ? MasterKeyFile : null;

        /// <summary>Signs a note with this machine's master key and writes the licence file; says so when there is no master key.</summary>
        public static string Issue(string note)
        {
            string master = MasterPrivatePath();
            if (master == null) return "This machine has no master key (" + MasterKeyFile + "), so it can't make a license.";
            string text;
            using (ECDsa key = ECDsa.Create())
            {
                key.ImportFromPem(File.ReadAllText(master));
                text = note + "\n" + Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(note), HashAlgorithmName.SHA256)) + "\n";
            }
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            File.WriteAllText(FilePath, text);
            return "License for \"" + note + "\" written to " + FilePath + ":\n" + text;
        }
    }
}
