/*
 * Tests RvtFileInfo, which reads the Revit year and worksharing state from the BasicFileInfo
 * stream of a compound file, and RevitLocator, which finds Revit installs under ProgramFiles and
 * marks those with a worker. Test files are built with OpenMcdf, and ProgramFiles is switched only
 * for the duration of a test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using OpenMcdf;
using RevitDowngrader.App.Services;
using Xunit;

namespace RevitDowngrader.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// header zero bytes are written before the UTF-16 text, so an odd header puts every
        /// character at an odd offset; a null info gives a file with only a Contents stream and no
        /// BasicFileInfo.
        /// </summary>
        private static string Rvt(string info, int header)
        {
            string path = Path.Combine(TestEnv.NewDir(), "m.rvt");
            using (var root = RootStorage.Create(path))
            {
                if (info == null) { using (var c = root.CreateStream("Contents")) c.WriteByte(1); return path; }
                byte[] text = Encoding.Unicode.GetBytes(info);
                using (var s = root.CreateStream("BasicFileInfo"))
                {
                    s.Write(new byte[header], 0, header);
                    s.Write(text, 0, text.Length);
                }
            }
            return path;
        }

        [Fact]
        public void RvtFileInfo_ReadsYearAtEitherAlignmentAndTheOlderForm()
        {
            var even = RvtFileInfo.Read(Rvt("Worksharing: Not enabled\r\nFormat: 2023\r\nBuild: 23.1\r\n", 4));
            var odd = RvtFileInfo.Read(Rvt("Worksharing: Not enabled\r\nFormat: 2021\r\n", 7));
            // The older form carries the year only in "Autodesk Revit 2016 (Build: ...)" and has
            // no Format line.
            var old = RvtFileInfo.Read(Rvt("Worksharing: Not enabled\r\nAutodesk Revit 2016 (Build: 20150220)\r\n", 5));
            Assert.Equal((2023, false), (even.Year, even.Workshared));
            Assert.Equal(2021, odd.Year);
            Assert.Equal(2016, old.Year);
        }

        [Fact]
        public void RvtFileInfo_TellsWorksharedAndGivesNullWithoutYearOrStream()
        {
            Assert.True(RvtFileInfo.Read(Rvt("Worksharing: Central\r\nFormat: 2024\r\n", 3)).Workshared);
            // A stream without any year gives null, just as a missing stream does.
            Assert.Null(RvtFileInfo.Read(Rvt("Worksharing: Not enabled\r\n", 3)));
            Assert.Null(RvtFileInfo.Read(Rvt(null, 0)));
        }

        [Fact]
        public void RevitLocator_FindsInstallsUnderProgramFilesAndMarksThoseWithAWorker()
        {
            string pf = TestEnv.NewDir();
            foreach (int y in new[] { 2021, 2024 })
            {
                Directory.CreateDirectory(Path.Combine(pf, "Autodesk", "Revit " + y));
                File.WriteAllText(Path.Combine(pf, "Autodesk", "Revit " + y, "Revit.exe"), "");
            }
            // Revit 2023 has a folder but no Revit.exe, and must not be found.
            Directory.CreateDirectory(Path.Combine(pf, "Autodesk", "Revit 2023"));   // без Revit.exe
            // An empty worker folder for 2021 must still give HasWorker false.
            string empty = Path.Combine(RevitLocator.ProgramDir, "Workers", "2021");  // папка без модуля
            Directory.CreateDirectory(empty);
            string prev = Environment.GetEnvironmentVariable("ProgramFiles");
            try
            {
                Environment.SetEnvironmentVariable("ProgramFiles", pf);
                Assert.Equal(new[] { 2022, 2023, 2024, 2025 }, RevitLocator.SupportedYears());   // WorkerYears сборки
                var found = RevitLocator.Find();
                // Expected in year order, with 2023 left out; an install prints as "Revit <year>".
                Assert.Equal(new[] { "Revit 2021:False", "Revit 2024:True" }, found.Select(i => i + ":" + i.HasWorker));
                Assert.True(File.Exists(found[1].ExePath));
            }
            finally { Environment.SetEnvironmentVariable("ProgramFiles", prev); Directory.Delete(empty); }
        }
    }
}
