/*
 * Defines the collection named "macho" of display captions, each a readonly KUIPrimitive created
 * from an English string. The fields are grouped by topic: the file summary, segments, sections,
 * referenced libraries, imports, exports, signature and certificate details, load commands and an
 * entropy map. Many captions repeat across groups, such as "Name", "Offset", "Size" and "Rva", so
 * each place that shows one has its own field, and code must choose the field rather than the
 * text.
 */
using System;

using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Osx.Localization
{
    public class LocalizationMacho : LocalizationCollection
    {
        /// <summary>
        /// The collection's name "macho" is separate from the InfoHeader caption "Macho Info".
        /// </summary>
        public override string Name { get; } = "macho";


        public readonly KUIPrimitive Summary = new KUIPrimitive("Summary");

        public readonly KUIPrimitive MachType = new KUIPrimitive("File Type");
        public readonly KUIPrimitive SelfName = new KUIPrimitive("Self Name");
        public readonly KUIPrimitive Magic = new KUIPrimitive("Magic");
        public readonly KUIPrimitive Arch = new KUIPrimitive("Arch");
        public readonly KUIPrimitive EntryPoint = new KUIPrimitive("Entry Point");
        public readonly KUIPrimitive SegmentCount = new KUIPrimitive("Segment count");
        public readonly KUIPrimitive Flags = new KUIPrimitive("Flags");
        public readonly KUIPrimitive FileSize = new KUIPrimitive("File Size");

        /// <summary>
        /// The Seg prefix keeps these fields apart from the Sec fields below, which use the same
        /// captions; SegSections and Sections both read "Sections".
        /// </summary>
        public readonly KUIPrimitive Segments = new KUIPrimitive("Segments");
        public readonly KUIPrimitive SegName = new KUIPrimitive("Name");
        public readonly KUIPrimitive SegOffset = new KUIPrimitive("Offset");
        public readonly KUIPrimitive SegSize = new KUIPrimitive("Size");
        public readonly KUIPrimitive SegRVA = new KUIPrimitive("Rva");
        public readonly KUIPrimitive SegVmSize = new KUIPrimitive("Vm Size");
        public readonly KUIPrimitive SegSections = new KUIPrimitive("Sections");

        public readonly KUIPrimitive Sections = new KUIPrimitive("Sections");
        public readonly KUIPrimitive SecName = new KUIPrimitive("Name");
        public readonly KUIPrimitive SecSegment = new KUIPrimitive("Segment");
        public readonly KUIPrimitive SecOffset = new KUIPrimitive("Offset");
        public readonly KUIPrimitive SecRVA = new KUIPrimitive("Rva");
        public readonly KUIPrimitive SecSize = new KUIPrimitive("Size");
        /// <summary>
        /// SecEntropy and the later Entropy field both carry the caption "Entropy" but are separate
        /// objects.
        /// </summary>
        public readonly KUIPrimitive SecEntropy = new KUIPrimitive("Entropy");

        public readonly KUIPrimitive RefdLibs = new KUIPrimitive("Referenced Libs");

        public readonly KUIPrimitive Imports = new KUIPrimitive("Imports");
        /// <summary>
        /// Imports and exports each have their own "Name" field, distinct from SegName and SecName.
        /// </summary>
        public readonly KUIPrimitive ImpLib = new KUIPrimitive("Library");
        public readonly KUIPrimitive ImpName = new KUIPrimitive("Name");

        public readonly KUIPrimitive Exports = new KUIPrimitive("Exports");
        public readonly KUIPrimitive ExpName = new KUIPrimitive("Name");
        public readonly KUIPrimitive ExpValue = new KUIPrimitive("Value");

        public readonly KUIPrimitive InfoHeader = new KUIPrimitive("Macho Info");
        public readonly KUIPrimitive Signature = new KUIPrimitive("Signature");
        public readonly KUIPrimitive SignatureBlock = new KUIPrimitive("Signature Block");
        public readonly KUIPrimitive Entitlements = new KUIPrimitive("Entitlements");
        public readonly KUIPrimitive NoSignatures = new KUIPrimitive("No Signatures");
        /// <summary>
        /// FileSigned and CertSigned share the caption "Signed" but are separate fields, so editing
        /// one's text leaves the other as it is.
        /// </summary>
        public readonly KUIPrimitive FileSigned = new KUIPrimitive("Signed");
        public readonly KUIPrimitive CertSigned = new KUIPrimitive("Signed");
        public readonly KUIPrimitive SelfSigned = new KUIPrimitive("Self-signed");
        public readonly KUIPrimitive CertValidFrom = new KUIPrimitive("Valid From");
        public readonly KUIPrimitive CertValidTo = new KUIPrimitive("Valid To");
        public readonly KUIPrimitive CertSerial = new KUIPrimitive("Serial Number");
        public readonly KUIPrimitive CertThumbprint = new KUIPrimitive("Thumbprint");
        public readonly KUIPrimitive CertIssuer = new KUIPrimitive("Certificate Issuer");
        public readonly KUIPrimitive CertDistName = new KUIPrimitive("Distinguished Name");

        /// <summary>
        /// LCmdOffset and LCmdSize repeat the "Offset" and "Size" captions of the segment and
        /// section groups.
        /// </summary>
        public readonly KUIPrimitive LoadCommands = new KUIPrimitive("Load Commands");
        public readonly KUIPrimitive LCmdName = new KUIPrimitive("Command");
        public readonly KUIPrimitive LCmdOffset = new KUIPrimitive("Offset");
        public readonly KUIPrimitive LCmdSize = new KUIPrimitive("Size");

        public readonly KUIPrimitive EntropyMap = new KUIPrimitive("Entropy Map");
        public readonly KUIPrimitive Entropy = new KUIPrimitive("Entropy");
    }
}
