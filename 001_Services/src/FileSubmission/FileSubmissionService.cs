/*
 * Sends files to the lab. The choices (automatic sending, fingerprints of unknown files) and the
 * per-file upload answers live in one folder shared by the program and the service. Submit posts
 * each file that still exists with its hash, reason and rating; an automatic send respects the
 * stored choice, a send the user asked for does not. Uploads as a whole are a server switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Services.AppUpdate;
using Services.Definitions;

namespace Services.FileSubmission
{
    public class FileSubmissionService
    {
        public const string SubmitPath = "/optimizer/v1/samples";
        public const string SettingsFileName = "submission.json";
        /// <summary>Files larger than this are not uploaded.</summary>
        public const long MaxUploadBytes = 32L * 1024 * 1024;

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public FileSubmissionService() : this(null)
        {
        }

        public FileSubmissionService(string folder)
        {
            Folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.APP_DATA_FOLDER, "FileSubmission");
        }

        public string Folder { get; }

        /// <summary>Whether whole files may be uploaded at all (the server's "fileuploads" switch).</summary>
        public static bool FileUploadsEnabled => FeatureFlags.IsOn("fileuploads");

        public FileSubmissionSettings LoadSettings()
        {
            try
            {
                var file = Path.Combine(Folder, SettingsFileName);
                if (File.Exists(file))
                    return JsonConvert.DeserializeObject<FileSubmissionSettings>(File.ReadAllText(file)) ?? new FileSubmissionSettings();
            }
            catch (JsonException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return new FileSubmissionSettings();
        }

        public void SetChoice(AutoSendChoice choice)
        {
            var s = LoadSettings();
            s.Choice = choice;
            Save(s);
        }

        public bool SubmitUnknownFiles
        {
            get { return LoadSettings().SubmitUnknownFiles; }
            set { var s = LoadSettings(); s.SubmitUnknownFiles = value; Save(s); }
        }

        /// <summary>
        /// Uploads the files; automatic sends go out only when the stored choice is Always.
        /// Gives the number of files the server accepted.
        /// </summary>
        public int Submit(IEnumerable<SampleCandidate> files, string email, bool automatic, object ticketId)
        {
            if (!FileUploadsEnabled || files == null)
                return 0;
            if (automatic && LoadSettings().Choice != AutoSendChoice.Always)
                return 0;
            int sent = 0;
            foreach (var f in files)
            {
                if (f?.Path == null || !File.Exists(f.Path) || new FileInfo(f.Path).Length > MaxUploadBytes)
                    continue;
                try
                {
                    using (var form = new MultipartFormDataContent())
                    {
                        form.Add(new StringContent(Sha256Of(f.Path)), "sha256");
                        form.Add(new StringContent(f.Reason ?? ""), "reason");
                        form.Add(new StringContent(f.Trust.ToString()), "trust");
                        form.Add(new StringContent(email ?? ""), "email");
                        form.Add(new StringContent(ticketId?.ToString() ?? ""), "ticket");
                        form.Add(new StringContent(Constants.AppVersion), "app_version");
                        form.Add(new ByteArrayContent(File.ReadAllBytes(f.Path)), "file", Path.GetFileName(f.Path));
                        var response = Http.PostAsync(UpdateServer.ApiBase.TrimEnd('/') + SubmitPath, form).Result;
                        if (response.IsSuccessStatusCode) sent++;
                    }
                }
                catch (AggregateException) { }
                catch (HttpRequestException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return sent;
        }

        public static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private void Save(FileSubmissionSettings s)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, SettingsFileName), JsonConvert.SerializeObject(s, Formatting.Indented));
        }
    }
}
