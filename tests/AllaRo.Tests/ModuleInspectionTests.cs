using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Integrity;
using Xunit;

namespace AllaRo.Tests
{
    public class ModuleInspectionTests
    {
        [Fact]
        public void ModulePolicyTellsItsFolderFromALookalikeAndHoldsAnUnreadProofInconclusive()
        {
            // A fresh folder that is not created. The policy is judged on path shape alone.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (ModulePolicy policy = ModulePolicy.Create(folder))
            {
                string detail; ModuleTrust role;
                // No signature can be read here (no wintrust.dll): a refusal, but not a conclusive one.
                Assert.False(policy.TryAccept(Path.Combine(folder, "natives", "a.dll"), out detail, out role, null));
                Assert.Equal(ModuleTrust.Launcher, role);
                Assert.False(InspectionReports.IsConclusive(false, detail));
                // A sibling folder whose name starts with the policy folder's name is not inside
                // it, so its role stays Unknown.
                Assert.False(policy.TryAccept(Path.Combine(folder + "x", "a.dll"), out detail, out role, null));
                Assert.Equal(ModuleTrust.Unknown, role);
            }
        }

        [Fact]
        public void ScannerBatchReachesTheReportSinkAndEvidenceNamesOnlyThisProcess()
        {
            // Line breaks in the detail are removed so that each record stays on one line.
            string record = InspectionReports.CreateRecord(DateTime.UtcNow, 0, "source", "status", "/x/a.dll", ModuleTrust.Unknown, "two\nlines");
            Assert.DoesNotContain("\n", record);
            string path = InspectionReports.WriteBatch(0, new List<string> { record });
            string report;
            Assert.True(InspectionReports.TryRead(path, out report));
            Assert.EndsWith("\n" + record, report);
            // Reading a batch consumes it, and the file is deleted.
            Assert.False(File.Exists(path));
            // A batch too large for one report comes back empty, and the scanner retries with fewer records.
            Assert.Equal(string.Empty, InspectionReports.WriteBatch(0, new List<string>(Enumerable.Repeat(new string('r', 1000), 13))));

            string module = Path.GetTempFileName();
            File.WriteAllBytes(module, new byte[] { 1, 2, 3 });
            try
            {
                string hint = ProcessEvidence.CreateRecord(DateTime.UtcNow, 42, module, ModuleTrust.Launcher);
                string evidence;
                Assert.True(ProcessEvidence.TryCollect(hint, 42, DateTime.UtcNow.AddSeconds(-30.0), DateTime.UtcNow, out evidence));
                // Evidence is the hint followed by a tab, the file size in bytes (3), a tab and a
                // hex digest of the file contents.
                Assert.Equal(hint + "\t3\t039058C6F2C0CB492C533B0A4D14EF77CC0F78ABCCCED5287D84A1A2011CFB81", evidence);
                // A hint for another process id is refused.
                Assert.False(ProcessEvidence.TryCollect(hint, 43, DateTime.UtcNow.AddSeconds(-30.0), DateTime.UtcNow, out evidence));
                // A hint dated before the window opens is refused.
                Assert.False(ProcessEvidence.TryCollect(hint, 42, DateTime.UtcNow.AddSeconds(1.0), DateTime.UtcNow.AddSeconds(30.0), out evidence));
            }
            finally
            {
                File.Delete(module);
            }
        }
    }
}
