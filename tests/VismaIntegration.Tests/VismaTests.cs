using System;
using AdkNetWrapper;
using Xunit;

namespace VismaIntegration.Tests
{
    // Jobs that work on the Visma company alone, through the ADK stand-in.
    public class VismaTests
    {
        readonly Company company = new Company();

        [Fact]
        public void BookingYearsAreReadAndADateFindsItsYear()
        {
            company.Table(67,
                Company.Record(0, "A", 1, Company.Day(2023, 1, 1), 2, Company.Day(2023, 12, 31)),
                Company.Record(0, "B", 1, Company.Day(2024, 1, 1), 2, Company.Day(2024, 12, 31)));

            var years = Program.getListOfBookKeepingYears(company.Common, company.Folder);

            Assert.Equal(2, years.Count);
            Assert.Equal("A", years[0].ID);
            Assert.Equal(new DateTime(2024, 1, 1), years[1].yearFrom);
            Assert.Equal(new DateTime(2024, 12, 31), years[1].yearTo);
            Assert.Equal("B", Program.getYearIDFromListOfBookingYears(new DateTime(2024, 6, 15), years));
            Assert.Equal("", Program.getYearIDFromListOfBookingYears(new DateTime(2022, 6, 15), years));
        }

        [Fact]
        public void CreateSupplierGivesTheNewNumberAndRefusesATakenOne()
        {
            company.Table(12, Company.Record(0, "1001", 1, "Acme AB"));

            var created = Program.createSupplier("guid", company.Common, company.Folder, "7", "", "Nya Bolaget AB", "Storgatan 1", "", "11122", "Stockholm", "SE", "Sverige", "556000-0000", "SEK", "123-4567", "");
            var taken = Program.createSupplier("guid", company.Common, company.Folder, "8", "1001", "Other AB", "", "", "", "", "", "", "", "", "", "");

            Assert.Equal("EXPORTED|1002", created);
            Assert.Contains("1001 is already in use", taken);
            var suppliers = company.Records(12);
            Assert.Equal(2, suppliers.Length);
            Assert.Equal("Nya Bolaget AB", Company.Field(suppliers[1], 1));
            Assert.Equal("Stockholm", Company.Field(suppliers[1], 7));
            Assert.Equal("123-4567", Company.Field(suppliers[1], 17));
        }

        [Fact]
        public void OpenVismaOnAMissingCompanyGivesItsErrorText()
        {
            var missing = company.Folder + "-missing";

            var opened = Program.openVisma(company.Common, missing);

            Assert.StartsWith("ERORR: ", opened);
            Assert.Contains(missing, opened);
        }

        [Fact]
        public void AnArticleIsCreatedFoundAndLinkedToItsSupplier()
        {
            Assert.Equal("SUCCESS", Program.openVisma(company.Common, company.Folder));
            try
            {
                Assert.Equal("", Program.searchForArticle("A-1"));

                Program.createArticle("A-1", "Bult M8");
                Assert.Equal("A-1", Program.searchForArticle("A-1"));
                Assert.Equal("", Program.searchForArticleSupplierArtNo("1001", "A-1"));

                Program.updateArticleSetSupplierArtNumber("1001", "A-1");
                Assert.Equal("A-1", Program.searchForArticleSupplierArtNo("1001", "A-1"));
                Assert.Equal("", Program.searchForArticleSupplierArtNo("1002", "A-1"));
            }
            finally
            {
                Api.AdkClose();
            }
            Assert.Equal("Bult M8", Company.Field(company.Records(1)[0], 1));
        }
    }
}
