/*
 * Connects to a PLC over ADS and turns its symbol table into Tag objects. ReadTags parses a
 * "NetId:Port" station string, connects a TcAdsClient and walks each top-level symbol.
 * SymbolExtract recurses into arrays and structures: it emits tags for structures, plain variables
 * and the scalar members of an array's last element, and gathers scalar structure members into the
 * shared Structures dictionary keyed by structure type. GetMember and GetStrLen supply member
 * types and string byte lengths. The constructor installs a resolver that serves the ADS library
 * from an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TagSourceLibrary;
using TagSourceLibrary.Data;
using TwinCAT.Ads;

namespace TWCatTagProvider
{
    class OnlinePLCParser
    {
        private const int MAX_MEMBER = 512;
        /// <summary>
        /// Each pair holds a runtime number and its port; ReadTags swaps a port given as that
        /// number for the second value.
        /// </summary>
        private int[] RTS1_PORT801 = new int[] {1, 801};
        private int[] RTS2_PORT811 = new int[] {2, 811};
        private int[] RTS3_PORT821 = new int[] {3, 821};
        private int[] RTS4_PORT831 = new int[] {4, 831};
       
        #region Constructors

        public OnlinePLCParser()
        {
            // TwinCAT.Ads is loaded from an embedded resource when normal resolution fails. The
            // handler must be attached before any ADS type is used, and only once however many
            // parsers are made.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        private static Assembly _adsAssembly;

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Every failed assembly resolution in the domain comes here. Only TwinCAT.Ads is
            // answered, with the embedded assembly, which is loaded once.
            if (new AssemblyName(args.Name).Name != "TwinCAT.Ads")
                return null;
            if (_adsAssembly != null)
                return _adsAssembly;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TWCatTagProvider.TwinCAT.Ads.dll"))
            {
                // The whole resource is read with one Read call into a buffer sized to the stream
                // length.
                byte[] assemblyData = new byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                return _adsAssembly = Assembly.Load(assemblyData);
            }
        }

        #endregion Constructors

        #region Methods

        public Tag[] ReadTags(string strDriverStn, string strSourceName, Dictionary<string, Structure> Structures)
        {
            AmsAddress address = null;
            // strDriverStn must look like "NetId:Port". Without a colon, Substring throws and the
            // address counts as invalid.
            string sAMS_NetID = strDriverStn;
            string sAMS_Port = "";
            int iAMS_Port;

            try
            {
                // Everything before the first colon is the NetId and everything after it is the
                // port, uppercased so a "0x" prefix matches "0X".
                sAMS_NetID = strDriverStn.Substring(0, strDriverStn.IndexOf(':'));
                sAMS_Port = strDriverStn.Substring(strDriverStn.IndexOf(':') + 1).ToUpper();
                // A port such as "0x335" is parsed as hex and gives 821; "851" is parsed as
                // decimal.
                iAMS_Port = sAMS_Port.StartsWith("0X") ?
                    Int32.Parse(sAMS_Port.Substring(2), System.Globalization.NumberStyles.HexNumber)
                    : Int32.Parse(sAMS_Port);

                // Each line replaces one runtime number with its port, so "2" becomes 811; any
                // other value passes through unchanged.
                iAMS_Port = (iAMS_Port == RTS1_PORT801[0] ? RTS1_PORT801[1] : iAMS_Port);
                iAMS_Port = (iAMS_Port == RTS2_PORT811[0] ? RTS2_PORT811[1] : iAMS_Port);
                iAMS_Port = (iAMS_Port == RTS3_PORT821[0] ? RTS3_PORT821[1] : iAMS_Port);
                iAMS_Port = (iAMS_Port == RTS4_PORT831[0] ? RTS4_PORT831[1] : iAMS_Port);
                address = new AmsAddress(sAMS_NetID, iAMS_Port);
            }
            catch
            {
                // Any parse or address failure is logged and the whole read returns null instead
                // of an empty array.
                Tracer.Exception("Twcat::ReadTags - Invalid AMS NetId " + sAMS_NetID + " or Ams port " + sAMS_Port + "!");
                return null;
            }

            try
            {
                using TcAdsClient adsClient = new TcAdsClient();
                
                adsClient.Connect(address.NetId, address.Port);
                List<Tag> tags = new List<Tag>();

                // If the client reports no connection, no symbols are read and an empty array is
                // returned rather than null.
                if (adsClient.IsConnected)
                {
                    TcAdsSymbolInfoLoader loader = adsClient.CreateSymbolInfoLoader();

                    // Walks the symbol list from the first symbol through NextSymbol, and
                    // SymbolExtract expands each one recursively.
                    for (TcAdsSymbolInfo symbol = loader.GetFirstSymbol(true); symbol != null; symbol = symbol.NextSymbol)
                        tags.AddRange(SymbolExtract(symbol, ref strSourceName, ref Structures));
                }
                return tags.ToArray();
            }
            catch (Exception e)
            {
                Tracer.Exception("Twcat::ReadTags", e);
                return null;
            }
        }

        /// <summary>
        /// For a type like "STRING(80)" the digits between the parentheses give 81 bytes. Types
        /// without a "(" before a ")" fall back to the symbol's Size.
        /// </summary>
        private Int32 GetStrLen(ref TcAdsSymbolInfo Symbol)
        {
            string sType = Symbol.Type;
            int[] arPos = new int[2] { sType.IndexOf('('), sType.IndexOf(')') };

            if (arPos[0] >= 0 && arPos[0] < arPos[1])
            {
                arPos[0]++;
                // Add extra byte for '\0'
                return Int32.Parse(sType.Substring(arPos[0], arPos[1] - arPos[0])) + 1;
            }
            return Symbol.Size;
        }

        private TagSourceLibrary.Data.Member GetMember(ref TcAdsSymbolInfo Symbol)
        {
            // The type name is tried first. Only when it maps to no known tag type is the ADS data
            // type ID used, and any unlisted ID is treated as a pointer.
            TagType ttSymbolType = Symbols.GetConvertedType(Symbol.Type);

            if (ttSymbolType == TagType.Unknown)
            {
                switch (Symbol.Datatype)
                {
                    case AdsDatatypeId.ADST_INT16:
                        ttSymbolType = Symbols.GetConvertedType("INT");
                        break;
                    case AdsDatatypeId.ADST_INT32:
                        ttSymbolType = Symbols.GetConvertedType("DINT");
                        break;
                    case AdsDatatypeId.ADST_INT64:
                        ttSymbolType = Symbols.GetConvertedType("LINT");
                        break;
                    case AdsDatatypeId.ADST_UINT16:
                        ttSymbolType = Symbols.GetConvertedType("UINT");
                        break;
                    case AdsDatatypeId.ADST_UINT32:
                        ttSymbolType = Symbols.GetConvertedType("UDINT");
                        break;
                    case AdsDatatypeId.ADST_UINT64:
                        ttSymbolType = Symbols.GetConvertedType("ULINT");
                        break;
                    case AdsDatatypeId.ADST_STRING:
                        ttSymbolType = Symbols.GetConvertedType("STRING");
                        break;
                    case AdsDatatypeId.ADST_WSTRING:
                        ttSymbolType = Symbols.GetConvertedType("WSTRING");
                        break;
                    case AdsDatatypeId.ADST_BIT:
                        ttSymbolType = Symbols.GetConvertedType("BOOL");
                        break;
                    case AdsDatatypeId.ADST_REAL32:
                        ttSymbolType = Symbols.GetConvertedType("REAL");
                        break;
                    case AdsDatatypeId.ADST_REAL64:
                    // Both 64-bit and 80-bit reals map to LREAL, and signed and unsigned 8-bit
                    // integers both map to BYTE.
                    case AdsDatatypeId.ADST_REAL80:
                        ttSymbolType = Symbols.GetConvertedType("LREAL");
                        break;
                    case AdsDatatypeId.ADST_INT8:
                    case AdsDatatypeId.ADST_UINT8:
                        ttSymbolType = Symbols.GetConvertedType("BYTE");
                        break;
                    default:
                        ttSymbolType = Symbols.GetConvertedType("POINTER");
                        break;
                }
            }
            
            // The first two arguments are both the short name. For a String tag type the fourth
            // becomes the short name, a colon and the GetStrLen byte length, e.g. "sText:81" for
            // STRING(80).
            return new TagSourceLibrary.Data.Member(Symbol.ShortName, Symbol.ShortName, ttSymbolType,
                ttSymbolType == TagType.String ? Symbol.ShortName + ':' + GetStrLen(ref Symbol) : Symbol.ShortName);
        }

        private List<Tag> SymbolExtract(TcAdsSymbolInfo Symbol, ref string strSourceName, ref Dictionary<string, Structure> Structures)
        {
            List<Tag> result = new List<Tag>();
            // Arrays are detected by the ADS flag or by "ARRAY [" in the type. Only the last sub
            // symbol is examined, so one element stands for the whole array.
            if (Symbol.IsArray || Symbols.IsArray(Symbol.Type.ToUpper()))
            {
                TcAdsSymbolInfo SubSymbol = Symbol.SubSymbols[Symbol.SubSymbolCount - 1];
            
                // When that element is a structure whose type is not a basic tag type, its members
                // are walked. Each non-structure member becomes a tag under its full name and is
                // also passed to SymbolExtract, which records it in Structures under the element
                // type.
                if (SubSymbol.FirstSubSymbol != null && (SubSymbol.Datatype == AdsDatatypeId.ADST_BIGTYPE && Symbols.GetConvertedType(SubSymbol.Type) == TagType.Unknown))
                {
                    SubSymbol = SubSymbol.FirstSubSymbol;
                    while (SubSymbol != null)
                    {
                        if (SubSymbol.Datatype != AdsDatatypeId.ADST_BIGTYPE)
                            result.Add(SymbolToTagConverter.Convert(strSourceName, SubSymbol.Name, SubSymbol.Type,
                                SubSymbol.Datatype == AdsDatatypeId.ADST_STRING || SubSymbol.Datatype == AdsDatatypeId.ADST_WSTRING
                                    ? (int?)GetStrLen(ref SubSymbol) : null));
                                    
                        result.AddRange(SymbolExtract(SubSymbol, ref strSourceName, ref Structures));
                        SubSymbol = SubSymbol.NextSymbol;
                    }
                }
                else
                {
                    // Otherwise the element itself is extracted, which recurses again for nested
                    // arrays.
                    result.AddRange(SymbolExtract(SubSymbol, ref strSourceName, ref Structures));
                }
            }
            else if (Symbol.Datatype == AdsDatatypeId.ADST_BIGTYPE)
            {
                // A structure yields one tag for itself with no string length, then each member is
                // extracted recursively.
                result.Add(SymbolToTagConverter.Convert(strSourceName, Symbol.Name, Symbol.Type, null));
                TcAdsSymbolInfo SubSymbol = Symbol.FirstSubSymbol;
                while (SubSymbol != null)
                {
                    result.AddRange(SymbolExtract(SubSymbol, ref strSourceName, ref Structures));
                    SubSymbol = SubSymbol.NextSymbol;
                }
            }
            else if (Symbol.Parent != null && Symbol.Parent.Datatype == AdsDatatypeId.ADST_BIGTYPE)
            {
			  	// A scalar inside a structure becomes a member of that structure type's entry,
			  	// keyed by short name. Instances sharing a type write into the same entry, and
			  	// later ones overwrite same-named members.
			  	Structure tempStruct = new Structure();
                if (Structures.ContainsKey(Symbol.Parent.Type))
					tempStruct = Structures[Symbol.Parent.Type];
					
                tempStruct[Symbol.ShortName] = GetMember(ref Symbol);
				// Storing the entry back under the type also keeps an entry that was newly
				// created.
				Structures[Symbol.Parent.Type] = tempStruct;
            }
            else
            {
                // Any other symbol is a standalone tag, and only STRING and WSTRING get a byte
                // length.
                result.Add(SymbolToTagConverter.Convert(strSourceName, Symbol.Name, Symbol.Type,
                                Symbol.Datatype == AdsDatatypeId.ADST_STRING || Symbol.Datatype == AdsDatatypeId.ADST_WSTRING
                                    ? (int?)GetStrLen(ref Symbol) : null));
            }
            return result;
        }
        #endregion Methods
    }
}
