/*
 * Runs the report program as a separate dotnet process, one run or more per test, and checks the
 * text of the report.txt it writes. Each test instance works in its own new temporary folder,
 * which becomes the process's working directory, so relative case and report paths resolve there.
 * Run stores the exit code and standard error in fields that the tests read only after calling it.
 * RunCase and RunComponentList first write a case file of their own into the folder, while Sample
 * uses the case.xml shipped beside the test assembly. Dispose removes the folder with everything
 * the program wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BelneLia.RensaVex.ReportWriter.Tests
{
    /// <summary>
    /// Runs the stand-in program as a process on a case file and reads the report it writes.
    /// </summary>
    public class ReportTests : IDisposable
    {
        /// <summary>
        /// The folder is created when the instance is built, so no two tests ever share a case.xml
        /// or report.txt.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("report-").FullName;

        /// <summary>
        /// Rule lines at the default width of 84 characters; WideSwitchWidensLinesTo132 expects 132
        /// instead when /wide is passed.
        /// </summary>
        private static readonly string Stars = new string('*', 84);
        private static readonly string Dashes = new string('-', 84);

        /// <summary>
        /// These are set by each Run, so a test must call Run before asserting on them; error
        /// starts empty until then.
        /// </summary>
        private int exitCode;
        private string error = "";

        /// <summary>
        /// Removes the test's working folder.
        /// </summary>
        public void Dispose()
        {
            // The recursive flag also deletes report.txt and case.xml, which a plain delete of a
            // non-empty folder would refuse.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Starts the program in the test's folder, keeps its exit code and standard error, and
        /// returns report.txt with "\n" line ends, or null when it wrote none.
        /// </summary>
        private string? Run(params string[] args)
        {
            // Only standard error is redirected, because FailedReadIsReportedWithExitCode1 asserts
            // that it is not empty.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ReportWriter.Host.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            using (var process = Process.Start(start)!)
            {
                // Standard error is read to the end before waiting, so a full pipe cannot block
                // the child while the test waits on it.
                error = process.StandardError.ReadToEnd();
                // The wait is capped at 60000 ms, so a hung program fails the test instead of
                // stalling the run.
                Assert.True(process.WaitForExit(60000));
                exitCode = process.ExitCode;
            }

            var report = Path.Combine(folder, "report.txt");
            // Line ends are normalised so the expected strings, written with "\n", match on every
            // platform; null tells FewerThanTwoArgumentsWriteNoReport that no file appeared.
            return File.Exists(report) ? File.ReadAllText(report).Replace("\r\n", "\n") : null;
        }

        /// <summary>
        /// Writes a case file of the test's own and returns the report of it.
        /// </summary>
        private string? RunCase(string caseXml)
        {
            File.WriteAllText(Path.Combine(folder, "case.xml"), caseXml);
            // Both paths are relative, so they resolve inside the test's folder.
            return Run("case.xml", "report.txt");
        }

        private static string Sample => Path.Combine(AppContext.BaseDirectory, "case.xml");

        [Fact]
        public void SampleReportHasHeaderAndFluidPackage()
        {
            var report = Run(Sample, "report.txt");

            Assert.Equal(0, exitCode);
            Assert.StartsWith(Stars + "\n\n\t\t\t\tINPUT SUMMARY\n\n" + Stars + "\n\n\n", report);
            // At 84 columns the gas list breaks after CarbonDioxide and the next line begins with
            // the slash; the wide test expects the same list on one line.
            Assert.Contains(
                Dashes + "\nFLUID PACKAGE: Basis-1(Peng-Robinson)\n" + Dashes + "\n\n" +
                "Property Package Type: PengRobinson\n" +
                "Gas List: Methane /Ethane /Propane /Oxygen /Nitrogen /CarbonMonoxide /CarbonDioxide\n" +
                "/Hydrogen /H2O /\n\n" +
                "Reaction Set: Combustion Set \n\n" +
                "   Reaction 'Rxn-1':\n" +
                "      Reactants: Methane, Stoich Coeff -1 / Oxygen, Stoich Coeff -2 / \n\n" +
                "      Basis Data: Basis = Molar Concn / Component = Methane / Phase = Vapour /\n" +
                "BaseUnits = kgmole/m3 / RateUnits = kgmole/m3-s / \n\n" +
                "      Kinetic Coefficients: Fwd Freq Factor = 1.5e+06 / Fwd Activation Energy =\n" +
                "8.4e+04 / \n\n" +
                "   Reaction 'Rxn-2':\n" +
                "      Reactants: CarbonMonoxide, Stoich Coeff -2 / \n\n" +
                "      Basis Data: Component = CarbonMonoxide / \n\n" +
                "      Fractional Approach: Fractional Coeff C0 = 40 / Fractional Coeff C1 = 0.5 / \n\n" +
                "   Reaction 'Rxn-3':\n" + Dashes + "\nFLOWSHEET: ",
                report);
        }

        [Fact]
        public void WideSwitchWidensLinesTo132()
        {
            var report = Run(Sample, "report.txt", "/wide");

            Assert.StartsWith(new string('*', 132) + "\n", report);
            Assert.Contains("\n" + new string('-', 132) + "\nFLUID PACKAGE: ", report);
            Assert.Contains("\nGas List: Methane /Ethane /Propane /Oxygen /Nitrogen /CarbonMonoxide /CarbonDioxide /Hydrogen /H2O /\n", report);
        }

        [Fact]
        public void FewerThanTwoArgumentsWriteNoReport()
        {
            // The file is copied in so that its name is relative, the same as in the other runs.
            File.Copy(Sample, Path.Combine(folder, "case.xml"));

            Assert.Null(Run("case.xml"));
            // The copied case file is the only file left, so the program wrote no report and no
            // other file.
            Assert.Equal(new[] { Path.Combine(folder, "case.xml") }, Directory.GetFiles(folder));
        }

        [Fact]
        public void FlowSheetsListObjectsInOrderThenSubflowsheets()
        {
            var report = Run(Sample, "report.txt")!;

            Assert.EndsWith(
                Dashes + "\nFLOWSHEET: Case\n" + Dashes + "\n\n\n" +
                "Fluid Package: Basis-1\n\n" +
                "MaterialStream: Feed\n   Temperature = 25 / Pressure = 101.3 / MolarFlow = 100 / \n\n" +
                "ConversionReactor: CRV-100\n   ReactionSet = Combustion Set / Volume = 12 / \n\n" +
                "MaterialStream: Product\n   Temperature = 850 / \n\n" +
                Dashes + "\nFLOWSHEET: Cooling (OWNER: TPL1)\n" + Dashes + "\n\n\n" +
                "Fluid Package: Basis-1\n\n" +
                "Cooler: E-100\n   Duty = 3.2e+05 / \n\n",
                report);
        }

        [Fact]
        public void CaseFileWithoutIndentationGivesTheSameReport()
        {
            var expected = Run(Sample, "report.txt");

            // The regular expression removes all whitespace between tags, and the report must come
            // out byte for byte the same.
            Assert.Equal(expected, RunCase(Regex.Replace(File.ReadAllText(Sample), @">\s+<", "><")));
        }

        [Fact]
        public void FailedReadIsReportedWithExitCode1()
        {
            // Truncated XML makes reading fail, yet a report beginning with the star header is
            // still expected.
            var report = RunCase("<CaseDefinition><Basis>");

            Assert.Equal(1, exitCode);
            Assert.NotEqual("", error.Trim());
            Assert.StartsWith(Stars, report);
        }

        [Fact]
        public void RepeatedTagKeepsFirstObjectAndLaterOnes()
        {
            var report = RunCase(
                "<CaseDefinition><FlowSheetObjects>" +
                "<MaterialStream><TaggedName>Feed</TaggedName><MolarFlow><Value>1</Value></MolarFlow></MaterialStream>" +
                "<MaterialStream><TaggedName>Feed</TaggedName><MolarFlow><Value>2</Value></MolarFlow></MaterialStream>" +
                "<Cooler><TaggedName>E-100</TaggedName></Cooler>" +
                "</FlowSheetObjects><FlowSheets><FlowSheet><TaggedName>Case</TaggedName><Objects>" +
                "<Object><TaggedName>Feed</TaggedName></Object><Object><TaggedName>E-100</TaggedName></Object>" +
                "</Objects></FlowSheet></FlowSheets></CaseDefinition>");

            // The second stream tagged Feed, with MolarFlow 2, does not appear; the Cooler defined
            // after it is still listed.
            Assert.EndsWith("\nMaterialStream: Feed\n   MolarFlow = 1 / \n\nCooler: E-100\n\n", report);
        }

        [Fact]
        public void WordLongerThanWidthStandsAloneOnItsLine()
        {
            // At 90 characters the name is longer than the 84-column line, so it gets a line of
            // its own, with its slash in front of it.
            var longName = new string('X', 90);

            Assert.Contains(
                "\nList: Methane /CarbonDioxide\n/" + longName + "\n/H2O /\n",
                RunComponentList("Methane", "CarbonDioxide", longName, "H2O"));
        }

        [Fact]
        public void TabAtBreakStartsTheNextLine()
        {
            var longName = new string('X', 67);

            // The first line, "List: " plus 67 characters, " /" and "Heavy", is 80 characters
            // long; the break falls at the tab, which then opens the next line.
            Assert.Contains("\nList: " + longName + " /Heavy\n\tOils /Water /\n", RunComponentList(longName, "Heavy\tOils", "Water"));
        }

        /// <summary>
        /// Returns the report of a case whose one fluid package uses a component list "List" of
        /// the given component names.
        /// </summary>
        private string? RunComponentList(params string[] names)
        {
            // One Component element is added per name, in the order given, so the list's order is
            // the order of the arguments.
            var components = "";
            foreach (var name in names)
            {
                components += "<Component><ComponentName><Value>" + name + "</Value></ComponentName></Component>";
            }

            // The case has only a Basis with one component list and one fluid package using it,
            // and no flowsheets.
            return RunCase(
                "<CaseDefinition><Basis><ComponentLists><ComponentList><ComponentListName><Value>List</Value></ComponentListName>" +
                "<Components>" + components + "</Components></ComponentList></ComponentLists>" +
                "<FluidPackages><FluidPackage><ComponentList><Value>List</Value></ComponentList></FluidPackage></FluidPackages>" +
                "</Basis></CaseDefinition>");
        }
    }
}
