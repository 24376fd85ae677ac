/*
 * Drives DormeraController against a readers file written for each test. The tests check which
 * contact reader it binds, how it reconnects, and how it fills chip data and version-one and
 * version-two holder data from a card's key lines, then run the console program end to end and
 * check its printed lines. Bound writes the readers text, builds a controller and calls
 * SetUaeReader, so every test built on it starts with a reader already chosen. Expected values are
 * the card's lines reshaped: a date such as 2020-02-29 comes back as 29/02/2020, and
 * comma-separated name and ID parts are split or joined.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller;
using DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller.model;
using Xunit;

namespace Security.Tests
{
    public class DormeraControllerTests
    {
        /// <summary>
        /// Order matters: the readers file must be in place before the controller is built and
        /// SetUaeReader looks for readers.
        /// </summary>
        static DormeraController Bound(string readers)
        {
            TestReaders.Use(readers);
            var controller = new DormeraController();
            controller.SetUaeReader();
            return controller;
        }

        [Fact]
        public void SetUaeReaderBindsFirstContactReaderWithUaeCard()
        {
            // Readers in file order are a contactless card, a reader with no card, a SAM, then two
            // contact UAE cards named Second and Contact; the first contact reader with a UAE
            // card, Second, is expected to win over the later Contact.
            var controller = Bound(TestReaders.ContactlessUaeCard + "[reader]\nname = Empty\n" +
                "[reader]\nname = Sam\ncard = SAGEM_SAM_CARD\n" + TestReaders.UaeCard.Replace("name = Contact", "name = Second") + TestReaders.UaeCard);
            Assert.True(controller.LoadedReaders());
            Assert.Equal("Second", controller.GetReaderName());
        }

        [Fact]
        public void OnlyContactlessOrNoReadersBindNothing()
        {
            // A contactless UAE card alone leaves nothing bound, and the reader name then reads as
            // an empty string, not null.
            var controller = Bound(TestReaders.ContactlessUaeCard);
            Assert.False(controller.LoadedReaders());
            Assert.Equal("", controller.GetReaderName());

            // With the variable pointing at a missing file there are no readers at all.
            TestReaders.UseNone();
            controller = new DormeraController();
            controller.SetUaeReader();
            Assert.False(controller.LoadedReaders());
        }

        [Fact]
        public void RetryConnectionFailsOnReaderWithoutCardAndSucceedsWithOne()
        {
            var controller = Bound(TestReaders.UaeCard + "[reader]\nname = Empty\n");
            // Empty has no card line, so connecting to it fails, while the bound Contact reader
            // holds a card.
            Assert.False(controller.RetryConnection(controller.readerMgr.SelectReaderByName("Empty")));
            Assert.True(controller.RetryConnection(controller.GetSelectedReader));
        }

        [Fact]
        public void LoadCardInfoReadsSerialNumbersInHexAndVersion()
        {
            var card = new DormeraCard();
            // csn 0A0B0C and chip_sn FF01 come back as the same upper-case hex text, and version 7
            // as the text 7.
            Bound(TestReaders.UaeCard).LoadCardInfo(card);
            Assert.Equal("0A0B0C", card.Chip.CsnValue);
            Assert.Equal("FF01", card.Chip.ChipSnValue);
            Assert.Equal("7", card.Chip.CardVersion);
        }

        [Fact]
        public void LoadCardInfoOnContactlessReaderLeavesChipUntouched()
        {
            // SetUaeReader would bind nothing here, so the manager is set up and the contactless
            // reader Tap is chosen by name to reach LoadCardInfo on it.
            TestReaders.Use(TestReaders.ContactlessUaeCard);
            var controller = new DormeraController();
            controller.InitReaderManager();
            controller.SetReader("Tap");
            var card = new DormeraCard();
            // A marker value shows that the chip object was not written to at all.
            card.Chip.CsnValue = "before";
            controller.LoadCardInfo(card);
            Assert.Equal("before", card.Chip.CsnValue);
            Assert.Null(card.Chip.ChipSnValue);
        }

        [Fact]
        public void LoadPublicDataV1ReadsHolderData()
        {
            var data = new DormeraCardDataV1();
            // With true the photo is read too; full_name Sara,,Noor,Khalid gives first, middle and
            // last name, id_number loses its commas, sex F reads as Female and the photo is the
            // 48-pixel-wide sample image.
            Bound(TestReaders.UaeCard).LoadPublicDataV1(data, true);
            Assert.Equal(new[] { "Sara", "Noor", "Khalid" }, new[] { data.FirstName, data.MiddleNames, data.LastName });
            Assert.Equal("784200077777772", data.IdNumber);
            Assert.Equal("29/02/2020", data.IssueDate);
            Assert.Equal("28/02/2030", data.ExpiryDate);
            Assert.Equal("R-1", data.ResidencyNumber);
            Assert.Equal("31/12/2025", data.ResidencyExpiry);
            Assert.Equal("IND", data.Nationality);
            Assert.Equal("Female", data.Sex);
            Assert.Equal(48, data.Photo.Width);
        }

        [Fact]
        public void LoadPublicDataV1WithoutPhotoKeepsPhotoAndKeepsOtherSexCodes()
        {
            var data = new DormeraCardDataV1();
            var kept = new Bitmap(1, 1);
            data.Photo = kept;
            // With false the photo already set is kept as the same object, and a sex code other
            // than F passes through as it stands.
            Bound(TestReaders.UaeCard.Replace("sex = F", "sex = X")).LoadPublicDataV1(data, false);
            Assert.Same(kept, data.Photo);
            Assert.Equal("X", data.Sex);
        }

        [Fact]
        public void LoadPublicDataV2ThenSignatureImage()
        {
            var data = new DormeraCardDataV2();
            var controller = Bound(TestReaders.UaeCard);
            // Passport dates 2017-07-07 and 2027-07-06 are expected as 07/07/2017 and 06/07/2027;
            // LoadSignatureImage is only checked not to throw.
            controller.LoadPublicDataV2(data);
            Assert.Equal("Oasis Labs", data.CompanyName);
            Assert.Equal("IND", data.PassportCountry);
            Assert.Equal("India", data.PassportCountryDescription);
            Assert.Equal("07/07/2017", data.PassportIssueDate);
            Assert.Equal("06/07/2027", data.PassportExpiryDate);
            controller.LoadSignatureImage();
        }

        static string RunConsole()
        {
            // Console output is captured in a writer and input is one empty line, so a line read
            // by the program returns at once instead of waiting.
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader("\n"));
            // Main is private and static, hence the NonPublic flag; an exception inside it reaches
            // the test wrapped in a TargetInvocationException.
            typeof(Weltero.Eid.Uae.Test.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            // Standard output is put back so later tests and the runner write to the real console
            // again.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            return output.ToString();
        }

        [Fact]
        public void ConsoleProgramPrintsCardData()
        {
            // The printed text must hold each line below somewhere, in any order.
            TestReaders.Use(TestReaders.UaeCard);
            string printed = RunConsole();
            foreach (string line in new[] { "Connected to Contact", "Card Version: 7", "Card Serial Number: 0A0B0C", "Chip Serial Number: FF01",
                "First Name: Sara", "Last Name: Khalid", "Middle Name(s): Noor", "Card Issue Date : 29/02/2020", "Card Expiry Date : 28/02/2030",
                "PassportCountry : IND", "PassportCountryDesc : India", "Passport Issue Date : 07/07/2017", "Passport Expiry Date : 06/07/2027",
                "Company Name : Oasis Labs" })
                Assert.Contains(line, printed);
        }

        [Fact]
        public void ConsoleProgramExitsWithoutCard()
        {
            TestReaders.UseNone();
            string printed = RunConsole();
            // Without readers the program must stop before reading any card.
            Assert.Contains("No UAE ID Card found, exiting application.", printed);
            Assert.DoesNotContain("Reading Card", printed);
        }
    }
}
