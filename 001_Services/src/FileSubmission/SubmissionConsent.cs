/*
 * The user's answer to "send this file?" (the --askupload popup), kept per request id in the
 * submission folder so the side that asked can read it: "always", "once" or "never".
 * "always" and "never" also become the standing choice for later files.
 */
using System;
using System.IO;
using System.Linq;

namespace Services.FileSubmission
{
    public static class SubmissionConsent
    {
        public static readonly string[] Answers = { "always", "once", "never" };

        /// <summary>Stores the answer for the id; false when the id or answer is not valid or the write failed.</summary>
        public static bool WriteAnswer(string id, string answer, FileSubmissionService submit)
        {
            if (!ValidId(id) || !Answers.Contains(answer))
                return false;
            submit = submit ?? new FileSubmissionService();
            try
            {
                Directory.CreateDirectory(AnswerFolder(submit));
                File.WriteAllText(AnswerFile(submit, id), answer);
                if (answer == "always") submit.SetChoice(AutoSendChoice.Always);
                else if (answer == "never") submit.SetChoice(AutoSendChoice.Never);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>The answer given for the id, or null while none was given.</summary>
        public static string ReadAnswer(string id, FileSubmissionService submit)
        {
            if (!ValidId(id))
                return null;
            submit = submit ?? new FileSubmissionService();
            try
            {
                var file = AnswerFile(submit, id);
                if (!File.Exists(file)) return null;
                var answer = File.ReadAllText(file).Trim();
                return Answers.Contains(answer) ? answer : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static bool ValidId(string id)
        {
            return !string.IsNullOrWhiteSpace(id) && id.Length <= 64 && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
        }

        private static string AnswerFolder(FileSubmissionService submit) => Path.Combine(submit.Folder, "answers");

        private static string AnswerFile(FileSubmissionService submit, string id) => Path.Combine(AnswerFolder(submit), id + ".txt");
    }
}
