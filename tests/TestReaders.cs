/*
 * Gives each test its own readers file in the temp folder and points the process-wide
 * VIRTUAL_READERS_FILE variable at it, with UaeCard and ContactlessUaeCard as ready-made reader
 * entries. That variable and the console are shared by the whole process, so the assembly
 * attribute turns off running tests in parallel.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>Writes a readers file of the test's own and points the readers stand-in at it.</summary>
    static class TestReaders
    {
        /// <summary>
        /// Four levels up from the test output folder, then stubs/data.
        /// </summary>
        public static readonly string SampleData = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "data"));

        public static string Use(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), "test-readers-" + Guid.NewGuid().ToString("N") + ".txt");
            // Image names become absolute paths, since the temp folder holds no images and
            // Path.Combine keeps an absolute second path as it is.
            File.WriteAllText(path, text.Replace("= photo.png", "= " + Path.Combine(SampleData, "photo.png")).Replace("= signature.png", "= " + Path.Combine(SampleData, "signature.png")));
            Environment.SetEnvironmentVariable("VIRTUAL_READERS_FILE", path);
            // Returned so a test can rewrite the file it uses.
            return path;
        }

        public static void UseNone()
        {
            // Points at missing.txt, which must not exist, so no readers are found.
            Environment.SetEnvironmentVariable("VIRTUAL_READERS_FILE", Path.Combine(SampleData, "missing.txt"));
        }

        /// <summary>
        /// One contact reader with a full UAE card, its dates written as yyyy-MM-dd.
        /// </summary>
        public const string UaeCard = @"
[reader]
name = Contact
card = UAE_ID_CARD
csn = 0A0B0C
chip_sn = FF01
version = 7
full_name = Sara,,Noor,Khalid
id_number = 784,2000,7777777,2
issue_date = 2020-02-29
expiry_date = 2030-02-28
residency_number = R-1
residency_expiry = 2025-12-31
nationality = IND
sex = F
company_name = Oasis Labs
passport_country = IND
passport_country_description = India
passport_issue_date = 2017-07-07
passport_expiry_date = 2027-07-06
photo = photo.png
signature = signature.png
";

        /// <summary>
        /// A contactless reader, which SetUaeReader passes over.
        /// </summary>
        public const string ContactlessUaeCard = @"
[reader]
name = Tap
contactless = yes
card = UAE_ID_CARD
csn = 01
full_name = A,B
";
    }
}
