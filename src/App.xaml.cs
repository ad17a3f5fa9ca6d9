/*
 * Reads a case XML file (args[1]) and writes a plain-text input summary to the file named in
 * args[2]; a "/wide" or "-wide" fourth argument widens every rule and wrap limit from 84 to 132
 * columns. OnStartup makes several forward-only passes over the case file, each with a new reader.
 * The first passes cache component lists, reaction sets and reactions in dictionaries keyed by
 * their name values. Fluid packages are then written using those caches, flowsheet objects are
 * cached as raw XML by tag, and each flowsheet is written with its objects rendered through an
 * embedded XSLT stylesheet. Every write goes through the shared output writer, which exists only
 * inside OnStartup's using block, so the caches must be filled before the Write methods that read
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;
using BelneLia.RensaVex.ReportWriter.Properties;

namespace BelneLia.RensaVex.ReportWriter
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Loaded once in OnStartup from the embedded stylesheet; WriteFlowSheet runs every
        /// flowsheet object through it, so it must be loaded before any flowsheet is written.
        /// </summary>
        XslCompiledTransform transform;               //- Represents a compiled XSL Transform.
        XmlDocument summaryDocument;                  //- Represents a XML document.

        /// <summary>
        /// Shared by WriteHeader, WritePropertyPackage and WriteFlowSheet; it is only open inside
        /// OnStartup's using block, so those methods may only be called from there.
        /// </summary>
        StreamWriter output = null;                   //- Implements a TextWriter for writing character to a StreamWriter.

        /// <summary>
        /// Keyed by the ComponentListName value; each entry holds the whole ComponentList fragment
        /// as its own document, looked up by name in WritePropertyPackage.
        /// </summary>
        Dictionary<string, XmlDocument> componentLists;
        /// <summary>
        /// Keyed by ReactionSetName value; WritePropertyPackage reaches these through the
        /// ReactionSet names listed in a fluid package.
        /// </summary>
        Dictionary<string, XmlDocument> reactionSets;
        /// <summary>
        /// Keyed by ReactionName value; reached through each reaction set's ActiveReaction names.
        /// </summary>
        Dictionary<string, XmlDocument> reactions;
        /// <summary>
        /// Maps an object's TaggedName text to that object's complete outer XML string;
        /// WriteFlowSheet parses the string again each time it renders the object.
        /// </summary>
        Dictionary<string, string> flowsheetobjects;

        /// <summary>
        /// Used both for the width of the asterisk and dash rules and as the wrap limit passed to
        /// WrapLine.
        /// </summary>
        private int linewidth = 84;

        // raised when the application starts
        protected override void OnStartup(StartupEventArgs e)
        {
            // get all the commandline arguments
            string[] args = Environment.GetCommandLineArgs();

            // see if user is asking for wide output
            if (args.Count() > 3)
            {
                // Environment.GetCommandLineArgs puts the program path in args[0], so args[1] is
                // the case file, args[2] the output file and args[3] this optional, case-sensitive
                // flag.
                if (args[3] == "/wide" || args[3] == "-wide")
                {
                    linewidth = 132;
                }
            }

            // stays 0 unless writing the report fails
            int exitCode = 0;

            // With fewer than two real arguments nothing is read or written and the app shuts down
            // with exit code 0.
            if (args.Count() > 2)
            {
                // Any exception, including a duplicate name passed to Dictionary.Add, ends the
                // whole run at that point. Whatever was already written stays in the output file,
                // because the using block still disposes the writer; the message goes to standard
                // error and the app exits with code 1.
                try
                {
                    // we need the aspen style sheet
                    transform = new XslCompiledTransform();
                    // The stylesheet text lives in the resources and is parsed from memory through
                    // a StringReader, so no file is needed at run time.
                    var aspen = new XmlTextReader(new StringReader(BelneLia.RensaVex.ReportWriter.Properties.Resource.summreport));
                    transform.Load(aspen);

                    // now start the execution
                    using (output = new StreamWriter(args[2], false, Encoding.Default))
                    {
                        // write the file header
                        WriteHeader();

                        // read the component lists
                        componentLists = new Dictionary<string, XmlDocument>();
                        // Each section opens a new reader on the case file because XmlReader only
                        // moves forward and an earlier pass may already have read past the part
                        // the next one needs.
                        using (XmlReader caseReader = XmlReader.Create(args[1]))
                        {
                            // Only the result of the last descent is tested; these earlier calls
                            // just move the reader down the CaseDefinition/Basis/ComponentLists
                            // path.
                            caseReader.ReadToDescendant("CaseDefinition");
                            caseReader.ReadToDescendant("Basis");
                            caseReader.ReadToDescendant("ComponentLists");
                            if (caseReader.ReadToDescendant("ComponentList"))
                            {
                                XmlDocument doc = new XmlDocument();
                                // ReadOuterXml copies the whole ComponentList element, so the new
                                // document's root is ComponentList, which is the root the XPath in
                                // LoadComponentList expects.
                                doc.LoadXml(caseReader.ReadOuterXml());
                                LoadComponentList(doc);
                                // ReadOuterXml has already left the reader on the node after the
                                // list just read. When that is the next list it is taken as it is,
                                // otherwise ReadToNextSibling moves on to the next ComponentList
                                // at the same level. The loops below do the same.
                                while ((caseReader.NodeType == XmlNodeType.Element && caseReader.Name == "ComponentList") || caseReader.ReadToNextSibling("ComponentList"))
                                {
                                    // A new document is needed on each pass because the dictionary
                                    // keeps a reference to it; reusing one would make every entry
                                    // point at the last list read.
                                    doc = new XmlDocument();
                                    doc.LoadXml(caseReader.ReadOuterXml());
                                    LoadComponentList(doc);
                                }
                            }
                        }

                        // read the reaction sets
                        reactionSets = new Dictionary<string, XmlDocument>();
                        using (XmlReader caseReader = XmlReader.Create(args[1]))
                        {
                            caseReader.ReadToDescendant("CaseDefinition");
                            caseReader.ReadToDescendant("Basis");
                            // Here every level is checked, so a case without a ReactionPackage
                            // leaves reactionSets empty and the lookups in WritePropertyPackage
                            // simply find nothing.
                            if (caseReader.ReadToDescendant("ReactionPackage"))
                            {
                                if (caseReader.ReadToDescendant("ReactionSetList"))
                                {
                                    if (caseReader.ReadToDescendant("ReactionSet"))
                                    {
                                        XmlDocument doc = new XmlDocument();
                                        doc.LoadXml(caseReader.ReadOuterXml());
                                        LoadReactionSet(doc);
                                        while ((caseReader.NodeType == XmlNodeType.Element && caseReader.Name == "ReactionSet") || caseReader.ReadToNextSibling("ReactionSet"))
                                        {
                                            doc = new XmlDocument();
                                            doc.LoadXml(caseReader.ReadOuterXml());
                                            LoadReactionSet(doc);
                                        }
                                    }
                                }
                            }
                        }

                        // read the reactions
                        reactions = new Dictionary<string, XmlDocument>();
                        // Reactions sit in a separate ReactionList under the same ReactionPackage,
                        // so a fresh reader walks the path again.
                        using (XmlReader caseReader = XmlReader.Create(args[1]))
                        {
                            caseReader.ReadToDescendant("CaseDefinition");
                            caseReader.ReadToDescendant("Basis");
                            if (caseReader.ReadToDescendant("ReactionPackage"))
                            {
                                if (caseReader.ReadToDescendant("ReactionList"))
                                {
                                    if (caseReader.ReadToDescendant("Reaction"))
                                    {
                                        XmlDocument doc = new XmlDocument();
                                        doc.LoadXml(caseReader.ReadOuterXml());
                                        LoadReaction(doc);
                                        while ((caseReader.NodeType == XmlNodeType.Element && caseReader.Name == "Reaction") || caseReader.ReadToNextSibling("Reaction"))
                                        {
                                            doc = new XmlDocument();
                                            doc.LoadXml(caseReader.ReadOuterXml());
                                            LoadReaction(doc);
                                        }
                                    }
                                }
                            }
                        }

                        // read the propertypackages
                        using (XmlReader caseReader = XmlReader.Create(args[1]))
                        {

                            // Fluid packages are written at once rather than cached, which is why
                            // the three dictionaries above must already be filled.
                            caseReader.ReadToDescendant("CaseDefinition");
                            caseReader.ReadToDescendant("Basis");
                            caseReader.ReadToDescendant("FluidPackages");
                            if (caseReader.ReadToDescendant("FluidPackage"))
                            {
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(caseReader.ReadOuterXml());
                                WritePropertyPackage(doc);
                                while ((caseReader.NodeType == XmlNodeType.Element && caseReader.Name == "FluidPackage") || caseReader.ReadToNextSibling("FluidPackage"))
                                {
                                    // Reusing doc is harmless here because WritePropertyPackage
                                    // writes its text straight away and keeps no reference to the
                                    // document.
                                    doc.LoadXml(caseReader.ReadOuterXml());
                                    WritePropertyPackage(doc);
                                }
                            }
                        }

                        // now read the FlowSheetObjecs
                        flowsheetobjects = new Dictionary<string, string>();
                        using (XmlReader caseReader = XmlReader.Create(args[1]))
                        {
                            caseReader.ReadToDescendant("CaseDefinition");
                            // FlowSheetObjects is looked for directly under CaseDefinition, not
                            // under Basis like the sections above.
                            caseReader.ReadToDescendant("FlowSheetObjects");
                            // The depth of the direct children of FlowSheetObjects; only elements
                            // at exactly this depth are taken as objects, e.g. container at depth
                            // 1 means objects at depth 2.
                            int currentdepth = caseReader.Depth + 1;
                            // As with the lists, a ReadOuterXml may already have left the reader
                            // on the next object; otherwise Read advances one node, which also
                            // walks past text and whitespace.
                            while ((caseReader.NodeType == XmlNodeType.Element && caseReader.Depth == currentdepth) || caseReader.Read())
                            {
                                // The first node named FlowSheetObjects met after the start tag,
                                // normally the container's end tag, stops the scan.
                                if (caseReader.Name == "FlowSheetObjects")
                                {
                                    break;
                                }

                                if (caseReader.NodeType == XmlNodeType.Element && caseReader.Depth == currentdepth)
                                {
                                    string xml = caseReader.ReadOuterXml();
                                    // The object's copied XML is parsed on its own so its
                                    // TaggedName can be found without moving caseReader.
                                    var objectReader = XmlReader.Create(new StringReader(xml));
                                    // ReadToDescendant finds the first TaggedName anywhere inside
                                    // the object, not only a direct child; objects without one are
                                    // not cached.
                                    if (objectReader.ReadToDescendant("TaggedName"))
                                    {
                                        // The key is the element's inner markup; WriteFlowSheet
                                        // looks objects up by the InnerText of each
                                        // Objects/Object/TaggedName.
                                        string tag = objectReader.ReadInnerXml();
                                        if (flowsheetobjects.ContainsKey(tag))
                                        {
                                            // A repeated tag is skipped and the scan goes on, so
                                            // only the first occurrence of a tag is kept.
                                            continue;
                                        }
                                        flowsheetobjects.Add(tag, xml);
                                    }
                                }
                            }
                        }

                        // read the flowsheets
                        using (XmlReader caseReader = XmlReader.Create(args[1]))
                        {
                            // ReadToFollowing searches forward through the whole document, so each
                            // FlowSheets element is visited in document order wherever it sits.
                            while (caseReader.ReadToFollowing("FlowSheets"))
                            {
                                if (caseReader.ReadToDescendant("FlowSheet"))
                                {
                                    XmlDocument doc = new XmlDocument();
                                    // ReadOuterXml consumes the FlowSheet's whole subtree, so the
                                    // next search starts after it; FlowSheet elements directly
                                    // inside it are written by WriteFlowSheet's recursion.
                                    doc.LoadXml(caseReader.ReadOuterXml());
                                    WriteFlowSheet(doc.DocumentElement);
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // tell the user why the report stopped short
                    Console.Error.WriteLine(exc.Message);
                    // A non-zero exit code lets a calling script see that the report is
                    // incomplete.
                    exitCode = 1;
                }
            }

            // close the app
            Shutdown(exitCode);
        }

        /// <summary>
        /// Writes the banner at the top of the report: an asterisk rule of linewidth characters,
        /// the title line, and the rule again followed by blank lines.
        /// </summary>
        private void WriteHeader()
        {
            string startstring = "".PadLeft(linewidth, '*');
            output.WriteLine(startstring);
            output.WriteLine();
            output.WriteLine("\t\t\t\tINPUT SUMMARY");
            output.WriteLine();
            output.WriteLine(startstring);
            output.WriteLine();
            output.WriteLine();
        }

        /// <summary>
        /// Wraps text at word boundaries to about width columns, returning it unchanged when it is
        /// null, empty or already short enough. Text containing '\n' is split into lines, each
        /// wrapped by a recursive call, and joined again with "\r\n". Otherwise the text is split
        /// into words on space, tab and hyphen; index tracks the position in rawLine that matches
        /// the word being handled, so the separator Split removed can be copied back, and counted
        /// is the length of the line being built.
        /// </summary>
        private string WrapLine(string rawLine, int width) {
            if (!string.IsNullOrEmpty(rawLine) && rawLine.Length > width) {
                // first split in parts with \r or \n
                string[] parts = rawLine.Split('\n');
                // A line break left as "\r\n" would leave '\r' on the end of each part, which is
                // why WriteFlowSheet turns "\r\n" into "\n" before calling this.
                if (parts.Count() > 1) {
                    // now process each part
                    for (int i = 0; i < parts.Count(); ++i) {
                        parts[i] = WrapLine(parts[i], width);
                    }

                    // and combine the parts back together
                    StringBuilder orig = new StringBuilder();
                    for(int i = 0; i < parts.Count() - 1; ++i) {
                        orig.Append(parts[i]);
                        orig.Append("\r\n");
                    }

                    orig.Append(parts[parts.Count() - 1]);

                    return orig.ToString();
                }

                // otherwise split out the various components
                char[] separators = { ' ', '\t', '-' };
                // Example with width 10 and "alpha beta gamma": alpha goes in (counted 5), " beta"
                // fits (5 + 4 + 1 = 10), gamma does not (10 + 5 + 1 = 16), so the space is dropped
                // and the result is "alpha beta\r\ngamma".
                string[] list = rawLine.Split(separators);
                var line = new StringBuilder();
                int index = 0;
                int counted = 0;
                // Stops once index reaches the end of rawLine, even if word entries remain.
                for (int i = 0; i < list.Count() && index < rawLine.Length; ++i)
                {
                    // Two separators in a row give an empty entry, and each such entry copies one
                    // separator so runs of spaces survive; e.g. "a  b" splits to "a", "", "b" and
                    // keeps both spaces. A leading empty entry adds nothing.
                    if (string.IsNullOrEmpty(list[i]))
                    {
                        // here we have several subsequent delimiters; add this character
                        if (i != 0)
                        {
                            line.Append(rawLine[index]);
                            ++counted;
                            ++index;
                        }

                        continue;
                    }

                    // A word longer than the whole width is placed whole on its own line rather
                    // than split in the middle.
                    if (counted == 0 && list[i].Length > width)
                    {
                        // in here we have the special case where are at the beginning of the line
                        // and the item we want to add is already longer than the maximum allowed width
                        // since we don't want to break in the middle of the word we allow the last character
                        // to be added beyond the width
                        line.Append(list[i]);
                        // The word fills the line, so the next word breaks onto a new line.
                        index += list[i].Length;
                        counted = list[i].Length;
                        continue;
                    }

                    // The first word of a new line goes in without a separator in front; a break
                    // has already dropped a space or appended a tab.
                    if (counted == 0)
                    {
                        line.Append(list[i]);
                        index += list[i].Length;
                        counted += list[i].Length;
                        continue;
                    }

                    // advance in the next string if we have room for it
                    if ((counted + list[i].Length + 1) <= width)
                    {
                        // add the character
                        if (rawLine[index] == ' ' || rawLine[index] == '-' || rawLine[index] == '\t')
                        {
                            line.Append(rawLine[index]);
                            ++counted;
                            ++index;
                        }

                        // add the string
                        line.Append(list[i]);
                        index += list[i].Length;
                        counted += list[i].Length;
                        continue;
                    }

                    // otherwise break off the line
                    // avoid breaking on a -, too, but in this case we keep going until the end of
                    // the row
                    if (rawLine[index] == '-')
                    {
                        // With room left the hyphen stays at the end of the current line; once the
                        // line is full it starts the next line instead, so counted restarts at 1.
                        if (counted < width)
                        {
                            line.Append('-');
                            ++index;
                            // Stepping i back makes the loop handle the same word again after the
                            // hyphen has been placed.
                            --i;
                            continue;
                        }
                        else
                        {
                            line.Append("\r\n");
                            line.Append('-');
                            ++index;
                            counted = 1;
                            --i;
                            continue;
                        }
                    }

                    // normal break
                    line.Append("\r\n");
                    // A space at a break point is dropped, so the new line does not begin with it.
                    // A tab is kept and starts the new line.
                    if (rawLine[index] == ' ')
                    {
                        ++index;
                    }
                    else if (rawLine[index] == '\t')
                    {
                        line.Append('\t');
                        ++index;
                    }

                    // After the break the same word is retried with counted at 0, so it enters
                    // through the start-of-line branch.
                    counted = 0;

                    --i;
                }

                return line.ToString();
            }

            return rawLine;
        }

        /// <summary>
        /// The XPath starts at ComponentList because the document root is the copied fragment; a
        /// list without a name value is not cached.
        /// </summary>
        private void LoadComponentList(XmlDocument compDoc)
        {
            if (compDoc != null)
            {
                var node = compDoc.SelectSingleNode("ComponentList/ComponentListName/Value");
                if (node != null)
                {
                    componentLists.Add(node.InnerText, compDoc);
                }
            }
        }

        /// <summary>
        /// Same pattern as LoadComponentList, keyed by the ReactionSetName value.
        /// </summary>
        private void LoadReactionSet(XmlDocument rxDoc)
        {
            if (rxDoc != null)
            {
                var node = rxDoc.SelectSingleNode("ReactionSet/ReactionSetName/Value");
                if (node != null)
                {
                    reactionSets.Add(node.InnerText, rxDoc);
                }
            }
        }

        /// <summary>
        /// Same pattern again, keyed by the ReactionName value; these documents are the ones
        /// WritePropertyPackage reads the reaction details from.
        /// </summary>
        private void LoadReaction(XmlDocument rxDoc)
        {
            if (rxDoc != null)
            {
                var node = rxDoc.SelectSingleNode("Reaction/ReactionName/Value");
                if (node != null)
                {
                    reactions.Add(node.InnerText, rxDoc);
                }
            }
        }

        /// <summary>
        /// Writes one fluid package block by joining it to the caches: its ComponentList value
        /// picks a component list, its ReactionSet values pick reaction sets, and each set's active
        /// reaction names pick reactions. A name with no cached entry just leaves out the lines
        /// that would come from it.
        /// </summary>
        private void WritePropertyPackage(XmlDocument fpDoc)
        {
            string seperator = "".PadLeft(linewidth, '-');

            var root = fpDoc.DocumentElement;

            output.WriteLine(seperator);

            var node = root.SelectSingleNode("FluidPackageName/Value");
            if (node != null)
            {
                // Name and property package share one heading line with no space between them,
                // e.g. "FLUID PACKAGE: A(B)".
                output.Write("FLUID PACKAGE: " + node.InnerText);
            }

            node = root.SelectSingleNode("FluidPackageData/PropertyPackage/PropPackage/Value");
            if (node != null)
            {
                output.Write(string.Format("({0})", node.InnerText));
            }

            output.WriteLine();
            output.WriteLine(seperator);
            output.WriteLine();

            node = root.SelectSingleNode("FluidPackageType/Value");
            if (node != null)
            {
                // Every occurrence of "Object" is removed from the type text, e.g. "XObject"
                // becomes "X".
                string property = node.InnerText.Replace("Object", "");
                output.WriteLine(string.Format("Property Package Type: {0}", property));
            }

            var components = new StringBuilder();
            node = root.SelectSingleNode("ComponentList/Value");
            // Defaults to an empty string so the ContainsKey lookup below just misses when the
            // package names no list, instead of being given a null key.
            string compname = "";
            if (node != null)
            {
                components.AppendFormat("{0}: ", node.InnerText);
                compname = node.InnerText;
            }

            var complist = componentLists.ContainsKey(compname) ? componentLists[compname].DocumentElement : null;
            if (complist != null)
            {
                var compnodes = complist.SelectNodes("Components/Component/ComponentName");
                foreach (XmlNode compnode in compnodes)
                {
                    var namenode = compnode.SelectSingleNode("Value");
                    if (namenode != null)
                    {
                        components.Append(namenode.InnerText);
                        // Each name is followed by " /", so list L1 with A and B gives "L1: A /B
                        // /", trailing separator included.
                        components.Append(" /");
                    }
                }
            }

            output.WriteLine(WrapLine(components.ToString(), linewidth));
            output.WriteLine();

            // A package may name several reaction sets, and each gets its own section.
            var reactionsets = root.SelectNodes("FluidPackageData/ReactionPackage/ReactionSet/Value");
            foreach (XmlNode rxnode in reactionsets)
            {
                string setname = rxnode.InnerText;
                output.WriteLine(string.Format("Reaction Set: {0} ", setname));
                output.WriteLine();

                var rxset = reactionSets.ContainsKey(setname) ? reactionSets[setname].DocumentElement : null;
                if (rxset != null)
                {
                    var reactionlist = rxset.SelectNodes("ActiveReactionList/ActiveReaction/Value");
                    foreach (XmlNode reactionnode in reactionlist)
                    {
                        string reactionname = reactionnode.InnerText;
                        output.WriteLine(string.Format("   Reaction '{0}':", reactionname));

                        var reaction = reactions.ContainsKey(reactionname) ? reactions[reactionname].DocumentElement : null;
                        if (reaction != null)
                        {
                            // The one builder is reused for every line of the reaction; it is
                            // cleared before each line so no text carries over.
                            components.Clear();
                            components.Append("      Reactants: ");
                            var reactantlist = reaction.SelectNodes("ReactantList/Reactant/ComponentName/Value");
                            foreach (XmlNode reactantnode in reactantlist)
                            {
                                components.Append(reactantnode.InnerText);
                                // From the Value node, "../.." climbs through ComponentName to its
                                // Reactant, so the coefficient read is the one belonging to that
                                // same reactant.
                                node = reactantnode.SelectSingleNode("../../StoichCoeff/Value");
                                if (node != null)
                                {
                                    components.AppendFormat(", Stoich Coeff {0} ", node.InnerText);
                                }

                                components.Append("/ ");
                            }

                            // The Reactants line is written even when no reactant is found, unlike
                            // the sections below.
                            output.WriteLine(WrapLine(components.ToString(), linewidth));
                            output.WriteLine();

                            components.Clear();
                            components.Append("      Basis Data: ");
                            // haveData keeps a section label from being printed alone when none of
                            // its fields exist.
                            bool haveData = false;
                            node = reaction.SelectSingleNode("Basis/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Basis = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            node = reaction.SelectSingleNode("BaseComponent/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Component = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            node = reaction.SelectSingleNode("Phase/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Phase = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            node = reaction.SelectSingleNode("BaseUnits/Value");
                            if (node != null)
                            {
                                components.AppendFormat("BaseUnits = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            node = reaction.SelectSingleNode("RateUnits/Value");
                            if (node != null)
                            {
                                components.AppendFormat("RateUnits = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            if (haveData)
                            {
                                output.WriteLine(WrapLine(components.ToString(), linewidth));
                                output.WriteLine();
                            }

                            components.Clear();
                            components.Append("      Kinetic Coefficients: ");
                            haveData = false;
                            node = reaction.SelectSingleNode("KineticConsCoeff/FwdFrequencyFactor/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Fwd Freq Factor = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            node = reaction.SelectSingleNode("KineticConsCoeff/FwdActivationEnergy/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Fwd Activation Energy = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            node = reaction.SelectSingleNode("KineticConsCoeff/BwdFrequencyFactor/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Bwd Freq Factor = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            node = reaction.SelectSingleNode("KineticConsCoeff/BwdActivationEnergy/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Bwd Activation Energy = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            if (haveData)
                            {
                                output.WriteLine(WrapLine(components.ToString(), linewidth));
                                output.WriteLine();
                            }

                            components.Clear();
                            components.Append("      Fractional Approach: ");
                            haveData = false;
                            // The three conversion coefficients are labelled C0, C1 and C2 in the
                            // report.
                            node = reaction.SelectSingleNode("FractionalApproach/FractionalConversionCoeff1/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Fractional Coeff C0 = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            node = reaction.SelectSingleNode("FractionalApproach/FractionalConversionCoeff2/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Fractional Coeff C1 = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            node = reaction.SelectSingleNode("FractionalApproach/FractionalConversionCoeff3/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Fractional Coeff C2 = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            node = reaction.SelectSingleNode("FractionalApproach/DeltaTemperature/Value");
                            if (node != null)
                            {
                                components.AppendFormat("Delta Temperature = {0} / ", node.InnerText);
                                haveData = true;
                            }

                            if (haveData)
                            {
                                output.WriteLine(WrapLine(components.ToString(), linewidth));
                                output.WriteLine();
                            }

                            // Cleared so the next reaction does not inherit this reaction's text.
                            components.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one flowsheet: a heading with its tag and owner, its fluid package, then each
        /// listed object rendered through the stylesheet, and finally its child FlowSheet elements
        /// by recursion. The recursion is depth-first, so a subflowsheet appears after all of its
        /// parent's objects.
        /// </summary>
        private void WriteFlowSheet(XmlNode root)
        {
            string seperator = "".PadLeft(linewidth, '-');
            output.WriteLine(seperator);

            var node = root.SelectSingleNode("TaggedName");
            if (node != null)
            {
                output.Write(string.Format("FLOWSHEET: {0}",node.InnerText));
            }

            node = root.SelectSingleNode("OwnedBy");
            if (node != null)
            {
                output.Write(string.Format(" (OWNER: {0})", node.InnerText));
            }

            output.WriteLine();
            output.WriteLine(seperator);
            output.WriteLine();
            output.WriteLine();

            // write the fluid package name
            node = root.SelectSingleNode("FluidPackage");
            if (node != null)
            {
                output.WriteLine(string.Format("Fluid Package: {0}", node.InnerText));
                output.WriteLine();
            }

            // now write all the objects
            var objectnodes = root.SelectNodes("Objects/Object");
            foreach (XmlNode objectnode in objectnodes)
            {
                node = objectnode.SelectSingleNode("TaggedName");
                if (node != null)
                {
                    string name = node.InnerText;
                    // Objects with no entry in flowsheetobjects, such as ones whose XML had no
                    // TaggedName, produce no output.
                    if (flowsheetobjects.ContainsKey(name))
                    {
                        string content = flowsheetobjects[name];
                        using (StringReader tr = new StringReader(content))
                        using (XmlReader reader = XmlReader.Create(tr))
                        {
                            // Moves the reader onto the object's root element so the stylesheet
                            // starts at the object rather than at the document start.
                            reader.MoveToContent();
                            StringBuilder builder = new StringBuilder();
                            // The writer takes the compiled stylesheet's own output settings, so
                            // the output method and formatting the stylesheet asks for are kept.
                            XmlWriter writer = XmlWriter.Create(builder, transform.OutputSettings);
                            transform.Transform(reader, writer);
                            // Turning "\r\n" into "\n" lets WrapLine split the transformed text
                            // into lines and wrap each one on its own before rejoining them with
                            // "\r\n".
                            output.WriteLine(WrapLine(builder.ToString().Replace("\r\n", "\n"), linewidth));
                            output.WriteLine();
                        }
                    }
                }
            }

            // now handle all the subflowsheets
            foreach (XmlNode subnode in root.SelectNodes("FlowSheet"))
            {
                // Only direct FlowSheet children are followed, each getting its own heading block.
                WriteFlowSheet(subnode);
            }
        }
    }
}
