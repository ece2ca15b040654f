/*
 * Exercises the static SessionLogger against throwaway app-data folders in the temp directory.
 * StartNewSession opens a session folder under Sessions and AddFileToSession adds files to it.
 * SaveCurrentSession then zips the folder with UserSessionInfo.xml and keeps the index
 * UserSessionInfos.xml beside the zips. The tests check the zip contents and that MaxSessionAmount
 * caps how many zips survive. They also check that starting a session prunes stale folders and
 * zips without session info. Each test sets MaxSessionAmount itself, because the value is static
 * and carries over from one test to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FileHandler;
using RendaNia.SessionLogger;
using Xunit;

namespace DCT.Tests
{
    // SessionLogger is static: every test that uses it lives in this one class, so they never run
    // at the same time.
    public class SessionLoggerTests
    {
        private static string AppDataFolder()
        {
            // A space in the path, as in "Application Data".
            string folder = Path.Combine(Path.GetTempPath(), "dct app " + Guid.NewGuid());
            // The Guid gives every test its own folder, so SessionFiles only sees what that test
            // created.
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string[] Entries(string zipPath)
        {
            using (ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipPath))
            {
                // Ordinal sorting lets the expected arrays be written in a fixed order, and it
                // puts the uppercase "UserSessionInfo.xml" before the lowercase "copy.txt".
                return zip.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>().Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            }
        }

        private static void RunSession(string appData)
        {
            SessionLogger.StartNewSession(appData);
            SessionLogger.SaveCurrentSession();
        }

        [Fact]
        public void SessionIsSavedAsAZipOfItsFilesAndInfo()
        {
            string appData = AppDataFolder();
            string log = Path.Combine(appData, "drive.log");
            File.WriteAllText(log, "log");
            SessionLogger.MaxSessionAmount = 3;

            SessionLogger.StartNewSession(appData);
            SessionLogger.AddFileToSession(log);
            // The second call stores the same file under another entry name, so the zip holds both
            // drive.log and copy.txt.
            SessionLogger.AddFileToSession(log, "copy.txt");
            SessionLogger.SaveCurrentSession();

            FileInfo zip = SessionLogger.SessionFiles.Single();
            Assert.StartsWith("Session ", zip.Name);
            Assert.Equal(new[] { "UserSessionInfo.xml", "copy.txt", "drive.log" }, Entries(zip.FullName));
            // After saving, Sessions holds only the zip and the index file, and no working folder
            // is left behind.
            Assert.Equal(new[] { zip.Name, "UserSessionInfos.xml" }, Directory.GetFiles(Path.Combine(appData, "Sessions")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void OnlyTheNewestSessionsAreKept()
        {
            string appData = AppDataFolder();
            SessionLogger.MaxSessionAmount = 2;
            RunSession(appData);
            // With a limit of 2, the third save must drop this first zip and keep the second and
            // third.
            string oldest = SessionLogger.SessionFiles.Single().Name;

            RunSession(appData);
            string[] twoSessions = SessionLogger.SessionFiles.Select(f => f.Name).ToArray();
            RunSession(appData);
            Assert.Equal(2, SessionLogger.SessionFiles.Count);
            Assert.DoesNotContain(oldest, SessionLogger.SessionFiles.Select(f => f.Name));
            // The third run's zip is the only name that was not present after the second run.
            string newest = SessionLogger.SessionFiles.Select(f => f.Name).Except(twoSessions).Single();

            // A zip without session info takes no session's place.
            File.WriteAllText(Path.Combine(appData, "Sessions", "broken.zip"), "not a zip");
            // Starting with a limit of 1 prunes down to the newest real session, and broken.zip is
            // not counted as one.
            SessionLogger.MaxSessionAmount = 1;
            SessionLogger.StartNewSession(appData);
            Assert.Equal(newest, SessionLogger.SessionFiles.Single().Name);
            SessionLogger.SaveCurrentSession();
            // Saving adds a zip, yet the limit of 1 still leaves only one.
            Assert.Single(SessionLogger.SessionFiles);
        }

        [Fact]
        public void StartRemovesStaleFoldersAndZipsWithoutSessionInfo()
        {
            string appData = AppDataFolder();
            string sessions = Path.Combine(appData, "Sessions");
            // The names follow the "Session <date> ..." pattern in UserSession.DateTimeFormat. The
            // one-day-old folder is kept on start and the three-day-old one is removed.
            string recent = "Session " + DateTime.Now.AddDays(-1).ToString(UserSession.DateTimeFormat) + " " + Guid.NewGuid();
            string stale = "Session " + DateTime.Now.AddDays(-3).ToString(UserSession.DateTimeFormat) + " " + Guid.NewGuid();
            Directory.CreateDirectory(Path.Combine(sessions, recent));
            Directory.CreateDirectory(Path.Combine(sessions, stale));
            Directory.CreateDirectory(Path.Combine(sessions, "other"));
            Directory.CreateDirectory(Path.Combine(sessions, "noinfo"));
            File.WriteAllText(Path.Combine(sessions, "noinfo", "a.txt"), "a");
            // noinfo.zip is a valid zip without UserSessionInfo.xml, while broken.zip is not a zip
            // at all; start must remove both.
            new Zip().CreateZip(Path.Combine(sessions, "noinfo.zip"), Path.Combine(sessions, "noinfo"));
            File.WriteAllText(Path.Combine(sessions, "broken.zip"), "not a zip");
            SessionLogger.MaxSessionAmount = 2;

            SessionLogger.StartNewSession(appData);

            Assert.Empty(SessionLogger.SessionFiles);
            // Only the recent folder and the newly opened session folder remain. The stale folder,
            // "other" and "noinfo" are gone.
            Assert.Equal(new[] { recent, Path.GetFileName(SessionLogger.CurrentSessionFolderPath) }.OrderBy(n => n),
                Directory.GetDirectories(sessions).Select(Path.GetFileName).OrderBy(n => n));
        }
    }
}
