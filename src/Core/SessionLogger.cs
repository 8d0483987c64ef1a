/*
 * Builds a timestamped event record for each session step (start, end, remote command, file
 * transfer) and appends it as JSON to that session's journal file. Each public method wraps its
 * arguments in a private record with the current UTC time and an event type, then hands it to
 * Append. Append is the single writer: it skips everything when SessionStore.Disabled is set, and
 * it reports write failures on the terminal instead of throwing.
 */
namespace SshClient.Console.Core
{
    public static class SessionLogger
    {
        public static void LogStarted(SessionInfo session, bool explicitStart)
        {
            // The Mode field is "explicit" when explicitStart is true and "auto" otherwise.
            Append(session, new StartedEvent(
                Timestamp(),
                SessionEventTypeEnum.SessionStarted,
                explicitStart ? "explicit" : "auto"));
        }

        public static void LogEnded(SessionInfo session)
        {
            Append(session, new EndedEvent(Timestamp(), SessionEventTypeEnum.SessionEnded));
        }

        public static void LogExec(SessionInfo session, string host, string command, PolicyDecisionEnum decision, bool once, int? remoteExitCode, long durationMs, bool timedOut, string stdout, string stderr, bool truncated)
        {
            Append(session, new ExecEvent(
                Timestamp(),
                SessionEventTypeEnum.Exec,
                host,
                command,
                decision,
                once,
                remoteExitCode,
                durationMs,
                timedOut,
                stdout,
                stderr,
                truncated));
        }

        public static void LogTransfer(SessionInfo session, string host, TransferDirectionEnum direction, string localPath, string remotePath, PolicyDecisionEnum decision, string matchedRule, FileMetadata file, long durationMs)
        {
            // With a null file, the file name, hash, creation time and length are all written as
            // null.
            Append(session, new TransferEvent(
                Timestamp(),
                SessionEventTypeEnum.Transfer,
                direction,
                host,
                localPath,
                remotePath,
                decision,
                matchedRule,
                file?.Name,
                file?.Sha256,
                file?.CreatedAt,
                file?.Length,
                durationMs));
        }

        private static void Append<T>(SessionInfo session, T logEvent)
        {
            // When disabled, the directory is not created and no file is touched.
            if (SessionStore.Disabled) {
                return;
            }

            try {
                // AppendAllText creates a missing file but not a missing directory, so the
                // directory must exist first.
                System.IO.Directory.CreateDirectory(SessionStore.SessionsDirectory);
                // A newline follows each serialized event, so successive calls add separate
                // entries to the same journal file.
                System.IO.File.AppendAllText(System.IO.Path.Combine(SessionStore.SessionsDirectory, session.JournalFileName()), System.Text.Json.JsonSerializer.Serialize(logEvent, JsonDefaults.LogLine) + System.Environment.NewLine);
            }
            catch (System.Exception error) {
                Terminal.Diagnostic("journalisation de session impossible : " + error.Message);
            }
        }

        private static string Timestamp()
        {
            // Gives UTC time to the second with a literal Z, so 14:05:09 UTC ends in "T14:05:09Z".
            return System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        private sealed record StartedEvent(string At, SessionEventTypeEnum Type, string Mode);

        private sealed record EndedEvent(string At, SessionEventTypeEnum Type);

        private sealed record ExecEvent(
            string At,
            SessionEventTypeEnum Type,
            string Host,
            string Command,
            PolicyDecisionEnum Decision,
            bool Once,
            int? RemoteExitCode,
            long DurationMs,
            bool TimedOut,
            string Stdout,
            string Stderr,
            bool Truncated);

        /// <summary>
        /// Length is nullable so that a transfer without file metadata still serializes.
        /// </summary>
        private sealed record TransferEvent(
            string At,
            SessionEventTypeEnum Type,
            TransferDirectionEnum Direction,
            string Host,
            string LocalPath,
            string RemotePath,
            PolicyDecisionEnum Decision,
            string MatchedRule,
            string FileName,
            string Sha256,
            string CreatedAt,
            long? Length,
            long DurationMs);
    }
}
