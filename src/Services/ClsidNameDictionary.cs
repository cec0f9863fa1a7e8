/*
 * Maps shell-extension class IDs to display names for context-menu items. The static constructor
 * fills a case-sensitive seed table of lowercase GUIDs in braces. It then copies every entry into
 * a case-insensitive table under both the braced and the bare form. Lookup reads only that second
 * table, so callers never need to normalize case or braces. All work happens during type
 * initialization, so there is no call order to keep. Unknown, null or empty input yields null.
 */
using System;
using System.Collections.Generic;

namespace CxMenuCli.Services
{
    /// <summary>
    /// Nothing writes to either table after type initialization, so Lookup can be called from
    /// several threads at once without locks. Both tables are complete before the first call can
    /// run.
    /// </summary>
    public static class ClsidNameDictionary
    {
        /// <summary>
        /// Seed table. Its keys are lowercase GUIDs in braces, compared with the default ordinal,
        /// case-sensitive comparer, so on its own it would miss an upper-case spelling. Only the
        /// static constructor reads it.
        /// </summary>
        private static readonly Dictionary<string, string> Names;
        /// <summary>
        /// Lookup table, compared case-insensitively. It holds two keys for each seed entry, one
        /// with braces and one without, so it ends with twice as many entries as Names unless two
        /// seeds collapse onto the same keys.
        /// </summary>
        private static readonly Dictionary<string, string> NamesBracketed;

        /// <summary>
        /// Runs once, before the first use of the class. An exception here, such as a repeated key
        /// in the Names initializer, surfaces as TypeInitializationException on every later access.
        /// </summary>
        static ClsidNameDictionary()
        {
            Names = new Dictionary<string, string>
            {
                // ----- System handlers -----
                { "{e61bf828-5e63-4287-bef1-60b1a4fde0e3}", "\u5de5\u4f5c\u6587\u4ef6\u5939" },
                { "{1d27f844-3a1f-4410-85ac-14651078412d}", "\u96be\u9898\u89e3\u7b54" },
                { "{596ab062-b4d2-4215-9f74-e9109b0a8153}", "\u4ee5\u524d\u7684\u7248\u672c" },
                { "{470c0ebd-5d73-4d58-9ced-e91e22e23282}", "\u5305\u542b\u5230\u5e93\u4e2d" },
                { "{3080f90e-d7ad-11d9-bd98-0000947b0257}", "\u5171\u4eab" },
                { "{a2a9545d-a0c2-42b4-9708-a0b2badd77c8}", "\u56fa\u5b9a\u5230\u201c\u5f00\u59cb\u201d\u5217\u8868" },
                { "{90aa3a4e-1cba-4233-b8bb-535773d48449}", "\u56fa\u5b9a\u5230\u4efb\u52a1\u680f" },
                { "{7ba4c740-9e81-11cf-99d3-00aa004ae837}", "\u53d1\u9001\u5230" },
                { "{f3d06e7c-1e45-4a26-847e-f9fcdee59be0}", "\u526a\u5207" },
                { "{c2fbb630-2971-11d1-a18c-00c04fd75d13}", "\u590d\u5236" },
                { "{c2fbb631-2971-11d1-a18c-00c04fd75d13}", "\u7c98\u8d34" },
                { "{d969a300-e7ff-11d0-a93b-00a0c90f2719}", "\u5220\u9664" },
                { "{a470f8cf-a1e8-4f65-8335-227475aa5c46}", "\u52a0\u5bc6" },
                { "{97f99afb-ad67-11d1-abcd-00c04fc30936}", "\u5c5e\u6027" },
                { "{b8cdcb65-b1bf-4b42-9428-1dfdb7ee92af}", "\u4ee5\u524d\u7248\u672c" },
                { "{474c98ee-cf3d-41f5-80e3-4aab0ab04301}", "\u8131\u673a\u6587\u4ef6" },
                { "{59099400-57ff-11ce-bd94-0020af85b590}", "\u590d\u5236\u78c1\u76d8" },
                { "{fbeb8a05-beee-4442-804e-409d6c4515e9}", "\u5237\u5f55\u5149\u76d8\u6620\u50cf" },
                { "{bd472f60-27fa-11cf-b8b4-444553540000}", "\u53d1\u9001\u5230\u538b\u7f29\u6587\u4ef6\u5939" },
                { "{645ff040-5081-101b-9f08-00aa002f954e}", "\u56fa\u5b9a\u5230\u5f00\u59cb\u83dc\u5355" },
                { "{1a184871-359e-4f67-aad9-5b9905d62232}", "\u5b89\u88c5\u5b57\u4f53" },
                { "{85bbd920-42a0-1069-a2e4-08002b30309d}", "\u626b\u63cf" },
                { "{0af96ede-aebf-41ed-a1c8-cf7a685505b6}", "\u5305\u542b\u5230\u5e93\u4e2d" },
                { "{d6791a63-e7e2-4fee-bf52-5ded8e86e9b8}", "\u6253\u5f00\u8bbe\u5907" },
                { "{6b9228da-9c15-419e-856c-19e768a13bdc}", "Windows \u5c0f\u5de5\u5177" },
                { "{cc86590a-b60a-48e6-996b-41d25ed39a1e}", "\u4f7f\u7528 Web \u670d\u52a1\u5171\u4eab" },
                { "{f81e9010-6ea4-11ce-a7ff-00aa003ca9f6}", "\u5171\u4eab\u6587\u4ef6\u5939\u540c\u6b65" },
                { "{e2bf9676-5f8f-435c-97eb-11607a5bedf7}", "\u8131\u673a\u53ef\u7528" },
                { "{0bf754aa-c967-445c-ab3d-d8fda9bae7ef}", "\u4e0b\u4e00\u4e2a\u684c\u9762\u80cc\u666f" },
                { "{a929c4ce-fd36-4270-b4f5-34ecac5bd63c}", "\u7528\u56fe\u5f62\u5904\u7406\u5668\u8fd0\u884c" },
                { "{e97dec16-a50d-49bb-ae24-cf682282e08d}", "\u66f4\u6539 OpenGL \u6e32\u67d3 GPU" },
                { "{3d1975af-48c6-4f8e-a182-be0e08fa86a9}", "NVIDIA \u63a7\u5236\u9762\u677f" },
                { "{9b5f5829-a529-4b12-814a-e81bcb8d93fc}", "\u82f1\u7279\u5c14\u663e\u5361\u8bbe\u7f6e" },
                { "{3ab1675a-ccff-11d2-8b20-00a0c93cb1f4}", "\u82f1\u7279\u5c14\u663e\u5361\u8bbe\u7f6e" },
                { "{5e2121ee-0300-11d4-8d3b-444553540000}", "AMD \u663e\u5361" },
                // ----- Archive tools -----
                { "{b41db860-64e4-11d2-9906-e49fadc173ca}", "WinRAR 64bit" },
                { "{b41db860-8ee4-11d2-9906-e49fadc173ca}", "WinRAR 32bit" },
                { "{23170f69-40c1-278a-1000-000100020000}", "7-Zip" },
                { "{5b69a6b4-393b-459c-8ebb-214237a9e7ac}", "Bandizip" },
                { "{9179176e-b763-3200-8500-bb1b90b3d5de}", "360zip" },
                { "{b1832224-9f22-4965-a6e8-e6a6e3c4fdf7}", "\u597d\u538b" },
                { "{5fed836a-c96c-4d88-a91e-f63f07726585}", "2345\u597d\u538b" },
                { "{e0d79304-84be-11ce-9641-444553540000}", "WinZip" },
                // ----- Security / Antivirus -----
                { "{09a47860-11b0-4da5-afa5-26d86198a780}", "Microsoft Defender" },
                { "{18a3e590-f219-4105-9079-93dafa51b9d6}", "\u4f7f\u7528\u706b\u7ed2\u5b89\u5168\u8fdb\u884c\u6740\u6bd2" },
                { "{9f012318-caa5-402c-9bf6-28eb36f61496}", "\u4f7f\u7528\u706b\u7ed2\u5b89\u5168\u7c89\u788e\u6587\u4ef6" },
                { "{086f171d-5ed1-4ed2-b736-cff3ad6a128e}", "\u4f7f\u7528 360\u6740\u6bd2 \u626b\u63cf" },
                { "{7c0f6d57-e799-4c8a-a319-8e2b4d724cf0}", "360\u5b89\u5168\u536b\u58eb" },
                { "{472083b0-c522-11cf-8763-00608cc02f24}", "Avast" },
                { "{45ac2688-0253-4ed8-97de-b5370fa7d48a}", "\u4f7f\u7528 Avira \u626b\u63cf" },
                { "{9b9f6e01-a5cf-4269-b245-cff66a7daebd}", "\u5361\u5df4\u65af\u57fa" },
                { "{57ce581a-0cb6-4266-9ca0-19364c90a0b3}", "Malwarebytes" },
                { "{f7caa2a1-67a2-44bb-b20f-202fd8eb1dab}", "Norton 360" },
                { "{b089fe88-fb52-11d3-bdf1-0050da34150d}", "ESET" },
                { "{3118e8e3-2ee9-4caa-a663-3d160a02ce32}", "\u817e\u8baf\u7535\u8111\u7ba1\u5bb6" },
                // ----- Cloud drives -----
                { "{cb3d0f55-bc2c-4c1a-85ed-23ed75b5106b}", "OneDrive" },
                { "{6d85624f-305a-491d-8848-c1927aa0d790}", "\u4e0a\u4f20\u5230\u767e\u5ea6\u7f51\u76d8" },
                { "{53d2405c-48ab-4c8a-8f59-ce0610f13bbc}", "\u901a\u8fc7QQ\u53d1\u9001\u5230" },
                { "{2008caf4-a5c1-4037-99a8-699e4d01456d}", "\u5929\u7ffc\u4e91\u76d8" },
                { "{eee949eb-c9ed-4967-98b0-ed4e543befa5}", "115\u7f51\u76d8" },
                { "{171b6b53-17b1-40b7-afb2-a415b2b40401}", "\u4e0a\u4f20\u5230\u817e\u8baf\u5fae\u4e91" },
                { "{5d652b62-b702-496a-92bc-92c308251fea}", "\u575a\u679c\u4e91" },
                { "{ecd97de5-3c8f-4acb-aeee-ccab78f7711c}", "Dropbox" },
                { "{970a26b5-2b84-4b60-8067-1440c229672d}", "\u9489\u76d8" },
                { "{0229e5e7-09e9-45cf-9228-0228ec7d5f17}", "MEGA" },
                // ----- Dev tools -----
                { "{30351349-7b7d-4fcc-81b4-1e394ca267eb}", "TortoiseSVN" },
                { "{10a0fdd2-b0c0-4cd4-a7ae-e594ce3b91c8}", "TortoiseGit" },
                { "{b298d29a-a6ed-11de-ba8c-a68e55d89593}", "\u4ee5Notepad++\u7f16\u8f91" },
                { "{36d94110-787c-4828-9c1b-0dafebc36069}", "EditPlus" },
                { "{b5eedee0-c06e-11cf-8c56-444553540000}", "UltraEdit" },
                { "{51eee242-ad87-11d3-9c1e-0090278bbd99}", "Vim" },
                { "{57fa2d12-d22d-490a-805a-5cb48e84f12a}", "Beyond Compare" },
                // ----- Media tools -----
                { "{8e7861bb-3a13-40a1-af25-633458757201}", "QQ\u5f71\u97f3" },
                { "{51b4d7e5-7568-4234-b4bb-47fb3c016a69}", "\u8c03\u6574\u56fe\u7247\u5927\u5c0f(PowerToys)" },
                { "{0440049f-d1dc-4e46-b27b-98393d79486b}", "PowerRename" },
                { "{ffe2a43c-56b9-4bf5-9a79-cc6d4285608a}", "\u65cb\u8f6c\u56fe\u7247" },
                { "{1f77b17b-f531-44db-aca4-76abb5010a28}", "AIMP" },
                { "{9b6d38f3-8ef4-48a5-ad30-ffffffffffff}", "Honeyview" },
                { "{5c6a637c-9780-4d0f-a379-4732edcce7c3}", "\u7f51\u6613\u4e91\u97f3\u4e50" },
                { "{c3b42c03-c1b7-4c1a-b384-bbae19646333}", "UltraCompare" },
                // ----- Misc tools -----
                { "{0bb27cda-7029-4c0e-9c56-d922b229f0eb}", "LockHunter" },
                { "{dde4beeb-dde6-48fd-8eb5-035c09923f83}", "Unlocker" },
                { "{6cb83a5a-aa68-4895-9f54-175e789ae149}", "Balabolka" },
                { "{271dc252-6fe1-4d59-9053-e4cf50ab99de}", "VMware" },
                { "{e4d28edc-8c0b-43ee-9e7d-c8a8682334dc}", "VMware 64bit" },
                { "{c52b9871-e5e9-41fd-b84d-c5acadbec7ae}", "Locale Emulator" },
                { "{0d8b46ea-7d35-4921-b88c-7e2b1e2d80f0}", "WPS Office" },
                { "{4a34b3e3-f50e-4ff6-8979-7e4176466ff2}", "SageThumbs" },
                { "{2e7a2c6c-b938-40a4-ba1c-c7ec982dc202}", "\u53d1\u5e03DWF" },
                { "{776dbc8d-7347-478c-8d71-791e12ef49d8}", "\u4f7f\u7528 Skype \u5171\u4eab" },
                { "{9f156763-7844-4dc4-b2b1-901f640f5155}", "Open in Windows Terminal" },
            };

            // Build a companion dictionary keyed by WITH-BRACKET form too,
            // so callers can feed either bare GUID or bracketed GUID.
            NamesBracketed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Walks the seed in enumeration order and writes through the indexer rather than Add.
            // If two seeds differed only in letter case, they would map to the same lookup keys,
            // and the later one would silently replace the earlier.
            foreach (var kv in Names)
            {
                // TrimStart and TrimEnd strip every leading '{' and every trailing '}'. So
                // "{c2fbb630-2971-11d1-a18c-00c04fd75d13}" becomes
                // "c2fbb630-2971-11d1-a18c-00c04fd75d13", and a seed written without braces passes
                // through unchanged.
                string bare = kv.Key.TrimStart('{').TrimEnd('}');
                // Rebuilds the braced form from the bare one, so the stored key has exactly one
                // brace on each side whatever the seed had.
                NamesBracketed["{" + bare + "}"] = kv.Value;
                // Second key for the same value, the GUID without braces, matched
                // case-insensitively like the braced one.
                NamesBracketed[bare] = kv.Value;
            }
        }

        /// <summary>
        /// Returns the display name for a class ID written with or without braces, in any letter
        /// case. For example, "{C2FBB630-2971-11D1-A18C-00C04FD75D13}" and
        /// "c2fbb630-2971-11d1-a18c-00c04fd75d13" give the same name. No trimming is done, so
        /// surrounding spaces or a single stray brace make the lookup fail.
        /// </summary>
        public static string Lookup(string guidOrBracketed)
        {
            // Guard needed because Dictionary.TryGetValue throws ArgumentNullException for a null
            // key; empty text is also treated as not found.
            if (string.IsNullOrEmpty(guidOrBracketed)) return null;
            string result;
            // Unknown IDs fall through to null, so callers must handle null rather than an empty
            // string.
            if (NamesBracketed.TryGetValue(guidOrBracketed, out result)) return result;
            return null;
        }
    }
}
