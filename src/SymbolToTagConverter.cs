/*
 * Turns one PLC symbol, given as a name, a type string and an optional string length, into a Tag.
 * The trailing bracket of the name gives the array dimension sizes, the rest of the name becomes a
 * source name with index placeholders, and the type picks the tag type. Convert first stores the
 * sizes, bare name, length and final type in static fields, and every Convert* helper then reads
 * those fields. The helpers therefore give meaningful results only after Convert has set them, and
 * all callers share one set of fields. The assembled source name also feeds the communication URL.
 */
using System;
using TagSourceLibrary.Data;
using System.Text.RegularExpressions;

namespace TWCatTagProvider
{
    class SymbolToTagConverter
    {
        // Working variables
        //
        private static String _name;
        private static String _type;
        /// <summary>
        /// One size per dimension of the trailing bracket, each index plus one, or -1 where the
        /// index was -1; empty when the name has no trailing bracket.
        /// </summary>
        private static int[] _sizes;
        private static int?  _strLenght;

        // Most important public converter function
        //
        public static Tag Convert(string device, String name, String type, int? strLenght)
        {
			// array index is -1. This is allowed. In this case all indices are -1 and the len of size array is 1 (1 dimension). Two solutions: insert pointer or convert every -1 to 0
			if (name.Contains("-1"))
			{
				// Every -1 becomes 0, so size parsing sees index 0 and gives a size of 1, and the
				// type is forced to POINTER; e.g. "a[-1]" ends as "a[0]" with sizes [1].
				name = name.Replace("-1", "0");
				type = "POINTER";
			}

            // Sizes and bare name come from the possibly rewritten name, and every helper below
            // reads both.
            _sizes = GetArraysSizes(name);
            _name = GetNameWithoutArray(name);
            _strLenght = strLenght;

			// A -1 size in any of the first three dimensions also marks the symbol as a pointer;
			// further dimensions are not checked here.
			switch (_sizes.Length)
			{
				case 1:
					if (_sizes[0] == -1)
					{
						type = "POINTER";
					}
					break;
				case 2:
					if (_sizes[0] == -1 || _sizes[1] == -1)
					{
						type = "POINTER";
					}
					break;
				case 3:
					if (_sizes[0] == -1 || _sizes[1] == -1 || _sizes[2] == -1)
					{
						type = "POINTER";
					}
					break;
			}

            // _type is set only after the switch because the switch can still change it, and
            // ConvertName, ConvertType, ConvertBrowse and ConvertStructure all read it.
            _type = type;

            Tag t = new Tag();
            t.SourceName    = ConvertName();
            t.Size          = ConvertSize();
            t.Type          = ConvertType();
            // The browse name is built from the rewritten name parameter rather than _name,
            // because ConvertBrowse removes the trailing bracket itself.
            t.BrowseName    = ConvertBrowse(name);
            t.StructureName = ConvertStructure();
            t.TargetName    = ConvertTargetName();
            // Structures address their members through the %%mcurl%% suffix, strings append their
            // length after a colon (nothing follows the colon when the length is null), and every
            // other type uses the source name as is.
            string cURL = "";
            if(t.Type == TagType.MStructure)
                cURL = t.SourceName+".%%mcurl%%";
            else if(t.Type == TagType.MEString)
                cURL = t.SourceName + ':' + _strLenght; 
            else
                cURL = t.SourceName;
            t.CommUrl = CommURL.StringFromParams(device, cURL, 1, 0, CommURL.Action.ReadWrite, CommURL.Scan.Cyclic, t.SourceName);
            // Every "?" in the finished URL becomes %%i%%; ConvertName writes "?" for the last
            // array index of the source name.
            t.CommUrl = t.CommUrl.Replace("?", "%%i%%");
            return t;
        }
        

        // Given a variable name with arrays, this function returns the max 
        // sizes of this array: ex: aaa[4,3,12] returns [  5,  4, 13] 
        // Because in TWinCat 0 is allready a valid index, all sizes are increased by 1.
        // If array would be [-1] this would be the pointer, because the dim size is 0. This exists.
        // Other dims with sizes -1 are invalid!
        // 
        //
        private static Int32[] GetArraysSizes(String name)
        {
            int startIndex          = name.LastIndexOf('[');
            int endIndex            = name.LastIndexOf(']');

            if(startIndex == -1 || endIndex == -1) return new Int32[0];
            if(name.Length != endIndex + 1) return new Int32[0]; // this means string doen't end with ']'. 

            // The text between the last '[' and the final ']' is split on commas, one entry per
            // dimension; a non-numeric entry makes Convert.ToInt32 throw, which ends the whole
            // Convert call.
            string storeName        = name.Substring(startIndex+1, endIndex - (startIndex+1));
            string[] storeArr       = storeName.Split(',');
            int storeSize           = storeArr.Length;
            int[] store             = new int[storeSize];

            for(int i = 0; i < storeSize; ++i)
            {
                // sizes are increased by 1 
                if(System.Convert.ToInt32(storeArr[i]) == -1)
                    store[i] = -1;
                else
                    store[i]= System.Convert.ToInt32(storeArr[i]) + 1;
            }
            return store;
        }

        private static string GetNameWithoutArray(String name)
        {
            int startIndex = name.LastIndexOf('[');
            int endIndex = name.LastIndexOf(']');

            if (startIndex == -1 || endIndex == -1) return name;
            if (name.Length != endIndex + 1) return name; // this means string doen't end with ']'. 

            // E.g. "a[2].b[4,3]" returns "a[2].b"; a name whose last ']' is not its final
            // character comes back unchanged.
            return name.Substring(0, startIndex);
        }

        // Finds the proper converted name for Tag.SourceName
        //
        private static String ConvertName()
        {
            // n counts placeholders across all brackets, so each index gets its own
            // GetArrayIndex(n) number, and the count continues into the trailing bracket added
            // below.
            int n           = 0;
            string retName  = _name;
            int brStart     = retName.IndexOf('[');
            int brEnd       = retName.IndexOf(']');

            // Each pass rewrites one inner bracket, e.g. "a[3].b" becomes "a[" + GetArrayIndex(0)
            // + "].b". The next search starts after the rewritten part, so the inserted
            // placeholder text is never scanned again.
            while (brStart >= 0 && brEnd >= 0)
            {
                string strStart = retName.Substring(0,brStart);
                string strBr    = retName.Substring(brStart+1, brEnd - (brStart+1));
                string[] sArr   = strBr.Split(',');
                string strRepl  = "[";
                
                for(int i=0; i < sArr.Length; ++i)
                {
                    strRepl = strRepl + PlaceHolders.GetArrayIndex(n++);
                    if(i == sArr.Length-1)
                        strRepl = strRepl + "]";
                    else
                        strRepl = strRepl + ",";
                }
                
                strStart = strStart + strRepl;

                retName = strStart + retName.Substring(brEnd+1, retName.Length - (brEnd + 1));
                brStart = retName.IndexOf('[', strStart.Length);
                brEnd = retName.IndexOf(']', strStart.Length);
            }

            // Pointers get no trailing bracket. Otherwise one dimension appends "[?]", and two or
            // more append placeholders for all but the last dimension plus "?" for the last; e.g.
            // three dimensions after one inner placeholder give "[" + GetArrayIndex(1) + "," +
            // GetArrayIndex(2) + ",?]". No dimensions append nothing.
            if(_type != "POINTER")
            {
                int dims = _sizes.Length;
                if(dims == 1)
                    retName += "[?]";
                string add = "";
                for(int i=0; i < dims-1; ++i)
                {
                    add = add + PlaceHolders.GetArrayIndex(n++);
                    if(i+2 < dims)
                        add = add + ",";
                }
                if(add != "")
                    return retName = retName + "[" + add + ",?]";
            }
            return retName;
        }

        private static Int32 ConvertSize()
        {
            // Only the last dimension's size becomes Tag.Size: sizes [5,4,13] give 13, and no
            // array gives 0.
            int n = _sizes.Length;
            if(n <=0 )
                return 0;
            else
                return _sizes[_sizes.Length -1];
        }

        private static TagType ConvertType()
        {
            // The checks run in this order and the first match wins; a type that matches none of
            // them becomes MStructure.
            string type = _type.ToUpper();
            if (Symbols.IsBoolTypes(type)) return (TagType.MBool);
            if (Symbols.IsIntTypes(type)) return (TagType.MLInt);
            if (Symbols.IsRealTypes(type)) return (TagType.MDouble);
            if (Symbols.IsStringTypes(type)) return (TagType.MEString);
            if (Symbols.IsPointerTypes(type)) return (TagType.MCloadURL);
            return (TagType.MStructure);
        }

        private static string ConvertBrowse(string symbolName)
        {
            // Trace for "a.b[2].c[4,5]" with sizes [5,6]: only the first '.' becomes '/'
            // ("a/b[2].c[4,5]"), the trailing bracket is cut ("a/b[2].c"), inner indices rise by
            // one ("a/b[3].c"), and every size except the last is appended ("a/b[3].c[5]").
            string retName = symbolName;
            int n = retName.IndexOf('.');
            if(n > 0)
            {
                retName = retName.Substring(0, n) + "/" + retName.Substring(n + 1);
            }
            n = retName.LastIndexOf(']');
            if(n+1 == retName.Length)
            {
                n = retName.LastIndexOf('[');
                retName = retName.Substring(0, n);
            }

            retName = IncreaseBrowseNameIndices(retName);

            if(_type != "POINTER")
            {
                string add = "";
                for(int i=0; i < _sizes.Length - 1; ++i)
                {
                    add = add + _sizes[i] ;
                    if(i+2 < _sizes.Length)
                        add = add + ",";
                }
                if(add != "")
                    return retName = retName + "[" + add + "]";
                else
                {
                    // With at most one dimension nothing is appended; instead any GetArrayIndex(i)
                    // text is replaced by size i.
                    int dims = _sizes.Length;
                    for(int i=0; i < dims; ++i)
                    {
                        retName = retName.Replace(PlaceHolders.GetArrayIndex(i), _sizes[i].ToString());
                    }
                }
            }
            return retName;
        }

        private static string IncreaseBrowseNameIndices(string name)
        {
            MatchEvaluator myEvaluator = new MatchEvaluator(IncreaseBracketsIndicesMatched);
            // The lazy pattern matches each bracket pair separately, so "[0,2].x[7]" becomes
            // "[1,3].x[8]".
            return Regex.Replace(name, @"\[(.*?)\]", myEvaluator);
        }

        private static string IncreaseBracketsIndicesMatched(Match mBracketsContent)
        {
            string bracketsContent = mBracketsContent.Groups[1].Captures[0].Value;
            MatchEvaluator myEvaluator = new MatchEvaluator(IncreaseIndexMatched);
            // Every digit run inside the brackets is raised by one, while commas and other text
            // are kept.
            return "[" + Regex.Replace(bracketsContent, @"(\d+)", myEvaluator) + "]";
        }

        private static string IncreaseIndexMatched(Match mNumbers)
        {
            return (Int32.Parse(mNumbers.Groups[1].Captures[0].Value) + 1).ToString();
        }

        private static string ConvertStructure()
        {
            string type = _type.ToUpper();
            if (Symbols.IsBoolTypes(type)) return ("");
            if (Symbols.IsIntTypes(type)) return ("");
            if (Symbols.IsRealTypes(type)) return ("");
            if (Symbols.IsStringTypes(type)) return ("");
            if (Symbols.IsPointerTypes(type)) return ("");
            // Only structure types yield a name, the uppercased type, which the managers use as
            // the key of their structure dictionary.
            return (type);
        }

        private static string ConvertTargetName()
        {
            int n = 0;
            // Starts from the placeholder source name and, for arrays, cuts off the final open
            // index. E.g. "x[" + GetArrayIndex(0) + ",?]" is cut after the comma and becomes "x_"
            // + that placeholder + "_", while "x[?]" is cut at its bracket and becomes "x".
            string retName = ConvertName();
            if(_sizes.Length > 0)
            {
                n = retName.LastIndexOf(",");
                if(n > retName.LastIndexOf("["))
                {
                    retName = retName.Substring(0, n+1);
                }
                else
                {
                    n = retName.LastIndexOf("[");
                    if(n >=0)
                        retName = retName.Substring(0, n);
                }
            }

            retName = retName.Replace('[', '_');
            retName = retName.Replace(',', '_');
            retName = retName.Replace(']', '_');
            return retName;
        }
    }
}
