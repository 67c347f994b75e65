/*
 * Brings the local spyware definitions up to date from the server's additions and removals since
 * the local database's version, and keeps the time of the last success. Each answer is JSON:
 * {"version": n, "items": [{"name", "md5", "sha256", "suspicious"}]}. Where a signed definitions
 * key is wired (definitions.key beside this library, an RSA public key in XML), an answer is taken
 * only with a valid SHA-256 signature of its body in the X-Signature header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.Definitions;
using Services.Interfaces;
using Services.Models.Antispyware;
using Services.Reporsitories;
using Services.Utils;

namespace Services.AppUpdate
{
    public class DeltaDefinitionUpdater
    {
        public class UpdaterState
        {
            public DateTime LastSuccessUtc { get; set; } = DateTime.MinValue;
            public int Version { get; set; }
        }

        public class Delta
        {
            public int SinceVersion { get; set; }
            public int Version { get; set; }
            public List<FileSpywareDefinition> Additions { get; set; } = new List<FileSpywareDefinition>();
            public List<FileSpywareDefinition> Removals { get; set; } = new List<FileSpywareDefinition>();

            public bool HasChanges
            {
                get { return Additions.Count > 0 || Removals.Count > 0 || Version > SinceVersion; }
            }
        }

        public static string PublicKeyXml { get; set; } = ReadKey();

        /// <summary>True where a signed definitions key is wired.</summary>
        public static bool HasKey
        {
            get { return !string.IsNullOrWhiteSpace(PublicKeyXml); }
        }

        private readonly ILog _logger;
        private readonly FileSpywareDefinitionRepository _repository;

        public DeltaDefinitionUpdater() : this(null)
        {
        }

        public DeltaDefinitionUpdater(ILog logger)
        {
            _logger = logger;
            _repository = new FileSpywareDefinitionRepository(logger, DatabaseFile);
        }

        public static string DatabaseFile
        {
            get { return Path.Combine(DataFolder, "FennoLin.SPY.db"); }
        }

        static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER); }
        }

        static string StateFile
        {
            get { return Path.Combine(DataFolder, "definitions-state.json"); }
        }

        public UpdaterState LoadState()
        {
            try
            {
                if (File.Exists(StateFile)) return JsonConvert.DeserializeObject<UpdaterState>(File.ReadAllText(StateFile)) ?? new UpdaterState();
            }
            catch (Exception) { }
            return new UpdaterState();
        }

        /// <summary>The server's additions and removals since the local version. Throws when the
        /// server cannot be reached or its answer cannot be read or trusted.</summary>
        public Delta Fetch()
        {
            var since = _repository.DefinitionsVersion;
            var delta = new Delta { SinceVersion = since, Version = since };
            delta.Version = Math.Max(delta.Version, Read(UpdateServer.AdditionsUrl(since), delta.Additions));
            delta.Version = Math.Max(delta.Version, Read(UpdateServer.RemovalsUrl(since), delta.Removals));
            return delta;
        }

        /// <summary>
        /// Fetches and applies the delta, reporting progress from 0 to 100. Success, with or without
        /// changes, marks the definitions current; any failure is recorded and gives false.
        /// </summary>
        public bool Update(Action<double, string> progress)
        {
            try
            {
                progress?.Invoke(0, "Checking for spyware database updates...");
                var delta = Fetch();
                progress?.Invoke(50, "Applying " + (delta.Additions.Count + delta.Removals.Count) + " definition changes...");
                if (delta.HasChanges && !_repository.ApplyDelta(delta.Additions, delta.Removals, delta.Version))
                    throw new IOException("The definitions database could not be written.");
                var now = DateTime.UtcNow;
                SaveState(new UpdaterState { LastSuccessUtc = now, Version = delta.Version });
                DefinitionsHealth.RecordCurrent(now);
                progress?.Invoke(100, "Spyware database is up to date.");
                return true;
            }
            catch (Exception e)
            {
                _logger?.Warning("[Definitions] update failed", e);
                DefinitionsHealth.RecordFailure(DateTime.UtcNow);
                return false;
            }
        }

        void SaveState(UpdaterState state)
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(StateFile, JsonConvert.SerializeObject(state));
        }

        static int Read(string url, List<FileSpywareDefinition> into)
        {
            string signature;
            var body = UpdateServer.Get(url, out signature);
            if (HasKey && !SignatureValid(body, signature))
                throw new InvalidDataException("The definitions answer is not signed with the definitions key.");
            var json = JObject.Parse(body);
            var items = json["items"] as JArray ?? new JArray();
            into.AddRange(items.OfType<JObject>().Select(i => new FileSpywareDefinition
            {
                Name = (string)i["name"],
                Md5 = (string)i["md5"],
                Sha256 = (string)i["sha256"],
                IsSuspiciousNew = (bool?)i["suspicious"] ?? false,
            }).Where(d => !string.IsNullOrWhiteSpace(d.Md5) || !string.IsNullOrWhiteSpace(d.Sha256)));
            return (int?)json["version"] ?? 0;
        }

        static bool SignatureValid(string body, string signature)
        {
            if (string.IsNullOrWhiteSpace(signature)) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(body), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature.Trim()));
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        static string ReadKey()
        {
            try
            {
                var file = Path.Combine(Path.GetDirectoryName(typeof(DeltaDefinitionUpdater).Assembly.Location) ?? "", "definitions.key");
                return File.Exists(file) ? File.ReadAllText(file) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
