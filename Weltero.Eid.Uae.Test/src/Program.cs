/*
 * Console test that reads an identity card through DormeraController and prints what it finds. The
 * reader must be chosen and confirmed before any read. Then three stages run in order, each
 * filling part of one DormeraCard: chip hardware data, public data V1 and public data V2. Each
 * stage is timed by one shared TimeSpanInfo, which is reset before each load.
 */
using DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller;
using DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller.model;
using System;

namespace Weltero.Eid.Uae.Test
{
    public class Program
    {
        static void Main(string[] args)
        {
            // One timer serves all three stages, so Start must be called before each load, or the
            // printed time would include earlier stages and console output.
            TimeSpanInfo t = new TimeSpanInfo();

            Console.WriteLine("*************************************************************************");
            Console.WriteLine("* DalvaVan EID Test Framework for United Arab Emirates DORMERA (C) 2019 *");
            Console.WriteLine("*************************************************************************");

            DormeraController controller = new DormeraController();

            // The reader is set before LoadedReaders is checked. If the check fails, the program
            // waits for Enter and returns without touching the card.
            controller.SetUaeReader();
            if (!controller.LoadedReaders()) {
                Console.WriteLine("No UAE ID Card found, exiting application.");
                Console.WriteLine("\r\n...........................\r\n");
                Console.Write("Press Enter to exit > ");
                Console.Read();
                return;
            }

            Console.WriteLine("Connected to " + controller.GetReaderName());

            // The card starts empty. Each Load call fills one part (Chip, DataV1, DataV2), and
            // that part is printed right after its load.
            DormeraCard dormeraCard = new DormeraCard();

            Console.WriteLine("\r\n...........................");
            Console.WriteLine("Reading Card Hardware Data");
            Console.WriteLine("...........................\r\n");

            // Start comes right before the load and GetTimePassed right after, so the figure
            // covers only the card read.
            t.Start();
            controller.LoadCardInfo(dormeraCard);
            Console.WriteLine(t.GetTimePassed());
            Console.WriteLine("Card Version: " + dormeraCard.Chip.CardVersion);
            Console.WriteLine("Card Serial Number: " + dormeraCard.Chip.CsnValue);
            Console.WriteLine("Chip Serial Number: " + dormeraCard.Chip.ChipSnValue);

            Console.WriteLine("\r\n...........................");
            Console.WriteLine("Reading Card Public Data V1");
            Console.WriteLine("...........................\r\n");

            t.Start();
            controller.LoadPublicDataV1(dormeraCard.DataV1, true);
            Console.WriteLine(t.GetTimePassed());
            Console.WriteLine("First Name: " + dormeraCard.DataV1.FirstName);
            Console.WriteLine("Last Name: " + dormeraCard.DataV1.LastName);
            Console.WriteLine("Middle Name(s): " + dormeraCard.DataV1.MiddleNames);
            Console.WriteLine("Card Issue Date : " + dormeraCard.DataV1.IssueDate);
            Console.WriteLine("Card Expiry Date : " + dormeraCard.DataV1.ExpiryDate);

            Console.WriteLine("\r\n...........................");
            Console.WriteLine("Reading Card Public Data V2");
            Console.WriteLine("...........................\r\n");

            t.Start();
            controller.LoadPublicDataV2(dormeraCard.DataV2);
            Console.WriteLine(t.GetTimePassed());
            Console.WriteLine("PassportCountry : " + dormeraCard.DataV2.PassportCountry);
            Console.WriteLine("PassportCountryDesc : " + dormeraCard.DataV2.PassportCountryDescription);
            Console.WriteLine("Passport Issue Date : " + dormeraCard.DataV2.PassportIssueDate);
            Console.WriteLine("Passport Expiry Date : " + dormeraCard.DataV2.PassportExpiryDate);
            Console.WriteLine("Company Name : " + dormeraCard.DataV2.CompanyName);

            Console.WriteLine("\r\n...........................\r\n");
            Console.Write("Press Enter to exit > ");
            // Console.Read blocks until Enter is pressed because console input is line-buffered,
            // which keeps the output visible.
            Console.Read();
        }
    }

    /// <summary>
    /// A simple wall-clock stopwatch built on DateTime.Now. startTime is set at construction, so
    /// GetTimePassed gives a value even if Start was never called.
    /// </summary>
    class TimeSpanInfo
    {
        private DateTime startTime = DateTime.Now;
        private double totalTime;

        public void Start()
        {
            startTime = DateTime.Now;
        }

        public string GetTimePassed() {
            TimeSpan span = DateTime.Now.Subtract(startTime);
            // TotalSeconds keeps the fraction. For example, a start at 10:00:00.000 read at
            // 10:00:01.250 prints "Read Card Info in 1.25 seconds".
            totalTime = span.TotalSeconds;
            return String.Format("Read Card Info in {0} seconds", totalTime);
        }
    }
}
