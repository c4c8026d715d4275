/*
 * xUnit tests that drive CLogger only through Initialize, the Log methods and Terminate, then read
 * back the files it leaves in a fresh temporary folder. They check the day file's name and
 * appending on restart, the line layout of each severity, entries from concurrent writers staying
 * whole, roll-over by size, moving a file aside when it cannot be opened, and Terminate before and
 * after Initialize.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Logger;
using Xunit;

public class CLoggerTests : IDisposable
{
    /// <summary>
    /// Matches the end of a header line, as in "] == [03/07/2024 09:15:42 PM]", with a 12-hour
    /// clock and an AM or PM marker.
    /// </summary>
    private const string HEADER = @"\] == \[\d\d/\d\d/\d{4} (?:0[1-9]|1[0-2]):\d\d:\d\d (?:AM|PM)\]";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, which
    /// Dispose deletes with everything in it.
    /// </summary>
    private readonly string m_sPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public void Dispose()
    {
        Directory.Delete(m_sPath, true);
    }

    private string DayFile(string sName, int iNumber)
    {
        // The number is padded to three digits, so 2 gives "_002.log" after the name and today's
        // date.
        return Path.Combine(m_sPath, sName + "_" + DateTime.Now.ToString("dd-MM-yy") + "_" + iNumber.ToString("000") + ".log");
    }

    [Fact]
    public void OpensTheDaysFileInTheFolderAndAppendsOnRestart()
    {
        CLogger logger = new CLogger();
        logger.Initialize(m_sPath, "App");
        logger.LogInformation("first run");
        logger.Terminate();
        logger = new CLogger();
        logger.Initialize(m_sPath, "App", 5);
        logger.LogInformation("second run");
        logger.Terminate();
        // Exactly one entry in the folder shows that a restart with a different limit still
        // appends to _001 and creates nothing else.
        Assert.Equal(new[] { DayFile("App", 1) }, Directory.GetFileSystemEntries(m_sPath));
        string sText = File.ReadAllText(DayFile("App", 1));
        Assert.Matches("(?s)first run.*second run", sText);
    }

    [Fact]
    public void WritesEachSeverityInBothForms()
    {
        CLogger logger = new CLogger();
        logger.Initialize(m_sPath, "App");
        logger.LogInformation("info");
        logger.LogWarning("warn");
        logger.LogError("err");
        logger.LogInformation("C1", "M1", "info2");
        logger.LogWarning("C2", "M2", "warn2");
        logger.LogError("C3", "M3", "err2");
        logger.Terminate();
        // Dropping carriage returns and blank lines leaves, for each entry, its header, then a
        // "class -- method" line in the second form, then the message.
        string[] asLines = File.ReadAllLines(DayFile("App", 1)).Select(s => s.TrimEnd('\r')).Where(s => s != "").ToArray();
        string[] asExpected =
        {
            "[Information", "info", "[Warning", "warn", "[Error", "err",
            "[Information", "C1 -- M1", "info2", "[Warning", "C2 -- M2", "warn2", "[Error", "C3 -- M3", "err2"
        };
        Assert.Equal(asExpected.Length, asLines.Length);
        for (int iLine = 0; iLine < asLines.Length; iLine++)
        {
            if (asExpected[iLine].StartsWith("["))
            {
                // The leading bracket is escaped, and both ends are anchored so that nothing else
                // shares the header line.
                Assert.Matches("^\\" + asExpected[iLine] + HEADER + "$", asLines[iLine]);
            }
            else
            {
                Assert.Equal(asExpected[iLine], asLines[iLine]);
            }
        }
    }

    [Fact]
    public async Task KeepsEntriesFromSeveralThreadsWhole()
    {
        CLogger logger = new CLogger();
        logger.Initialize(m_sPath, "App");
        // The barrier starts the threads together, so that their entries really meet.
        Barrier barrier = new Barrier(4);
        await Task.WhenAll(Enumerable.Range(0, 4).Select(iThread => Task.Factory.StartNew(() =>
        {
            barrier.SignalAndWait();
            for (int iEntry = 0; iEntry < 1000; iEntry++)
            {
                logger.LogWarning("C" + iThread, "M" + iThread, "T" + iThread + " entry " + iEntry);
            }
        }, TaskCreationOptions.LongRunning)));
        logger.Terminate();
        string sText = File.ReadAllText(DayFile("App", 1));
        // The backreference requires the class, method and thread digits to agree, so an entry
        // mixed with another thread's lines would not match; 4 threads × 1000 entries gives 4000.
        Assert.Equal(4000, Regex.Matches(sText, @"\[Warning" + HEADER + @"\r?\nC(\d) -- M\1\r?\nT\1 entry \d+\r?\n").Count);
    }

    [Fact]
    public void RollsOverAtTheLimitAndGoesOnInTheNextFileOnRestart()
    {
        CLogger logger = new CLogger();
        logger.Initialize(m_sPath, "App", 1);
        // 1100 entries of 1000 characters come to about 1.1 MB, enough to pass the 1 MB limit once
        // but not twice, so _003 must not appear.
        for (int iEntry = 0; iEntry < 1100; iEntry++)
        {
            logger.LogInformation(new string('x', 1000));
        }
        logger.Terminate();
        // A restart on the same day keeps what the first run wrote to _002.
        logger = new CLogger();
        logger.Initialize(m_sPath, "App", 1);
        logger.LogInformation("restart");
        logger.Terminate();
        Assert.True(new FileInfo(DayFile("App", 1)).Length >= 1024 * 1024);
        Assert.False(File.Exists(DayFile("App", 3)));
        string sNext = File.ReadAllText(DayFile("App", 2));
        Assert.Contains("restart", sNext);
        int iEntries = Regex.Matches(File.ReadAllText(DayFile("App", 1)) + sNext, "Information" + HEADER).Count;
        // 1100 entries from the first run plus the one after the restart, split between _001 and
        // _002.
        Assert.Equal(1101, iEntries);
        // A limit of 4096 MB is more bytes than an int holds.
        logger = new CLogger();
        // 4096 × 1048576 = 4294967296 bytes, above int.MaxValue of 2147483647, so two small
        // entries must stay in _001.
        logger.Initialize(m_sPath, "Big", 4096);
        logger.LogInformation("one");
        logger.LogInformation("two");
        logger.Terminate();
        Assert.False(File.Exists(DayFile("Big", 2)));
    }

    [Fact]
    public void MovesAFailingFileAsideOnceThenLetsTheFailureThrough()
    {
        // A dangling link at each next file's name makes every roll-over fail to open it.
        for (int iNumber = 2; iNumber <= 4; iNumber++)
        {
            File.CreateSymbolicLink(DayFile("App", iNumber), Path.Combine(m_sPath, "missing", "file"));
        }
        CLogger logger = new CLogger();
        logger.Initialize(m_sPath, "App", 0);
        logger.LogInformation("after the failure");
        string sAside = Assert.Single(Directory.GetFileSystemEntries(m_sPath, "*_App"));
        Assert.Matches(@"^\d{14}_App$", Path.GetFileName(sAside));
        // A non-null link target shows that the link itself was moved under the timestamped name.
        Assert.NotNull(new FileInfo(sAside).LinkTarget);
        // Writing has a single recovery of its own, so the third entry at the latest fails.
        Assert.ThrowsAny<Exception>(() =>
        {
            logger.LogInformation("second");
            logger.LogInformation("third");
        });
        // Moving the link frees the _002 name, so the first entry lands in a real file there.
        Assert.Contains("after the failure", File.ReadAllText(DayFile("App", 2)));
    }

    [Fact]
    public void TerminateFlushesAndDoesNothingBeforeInitialize()
    {
        // Terminate on a logger that was never initialized must not throw.
        new CLogger().Terminate();
        CLogger logger = new CLogger();
        logger.Initialize(m_sPath, "App");
        logger.LogError("C", "M", "last words");
        logger.Terminate();
        Assert.Contains("last words", File.ReadAllText(DayFile("App", 1)));
    }
}
