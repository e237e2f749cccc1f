// Stand-in for the TwinCAT.Ads client, which no registry serves, and for the controller it talks
// to, a device. The controller is the text file named by the environment variable ADS_SYMBOL_FILE:
// its first line is the controller's own address, "NetId:Port" with a decimal port; each further
// line is one symbol: full name, type, AdsDatatypeId member name and size in bytes, separated by
// tabs. Only the members that the plug-in uses are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TwinCAT.Ads
{
    public enum AdsDatatypeId
    {
        ADST_BIT, ADST_INT8, ADST_UINT8, ADST_INT16, ADST_UINT16, ADST_INT32, ADST_UINT32,
        ADST_INT64, ADST_UINT64, ADST_REAL32, ADST_REAL64, ADST_REAL80, ADST_STRING, ADST_WSTRING,
        ADST_BIGTYPE
    }

    public class AmsAddress
    {
        /// <summary>
        /// A NetId is six numbers 0-255 joined by dots; any other text throws.
        /// </summary>
        public AmsAddress(string netId, int port)
        {
            string[] parts = netId.Split('.');
            if (parts.Length != 6 || !parts.All(p => byte.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
                throw new FormatException("Invalid AMS NetId " + netId);
            NetId = netId;
            Port = port;
        }

        public string NetId { get; }
        public int Port { get; }
    }

    public class TcAdsClient : IDisposable
    {
        private List<TcAdsSymbolInfo> _topLevel;

        public bool IsConnected
        {
            get { return _topLevel != null; }
        }

        /// <summary>
        /// Connects only when the controller's file exists and its address is the one asked for.
        /// </summary>
        public void Connect(string netId, int port)
        {
            string file = Environment.GetEnvironmentVariable("ADS_SYMBOL_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return;
            string[] lines = File.ReadAllLines(file);
            if (lines.Length == 0 || lines[0].Trim() != netId + ":" + port)
                return;

            List<TcAdsSymbolInfo> all = new List<TcAdsSymbolInfo>();
            List<TcAdsSymbolInfo> topLevel = new List<TcAdsSymbolInfo>();
            foreach (string line in lines.Skip(1).Where(l => l.Trim() != ""))
            {
                string[] fields = line.Split('\t');
                TcAdsSymbolInfo symbol = new TcAdsSymbolInfo(fields[0], fields[1],
                    Enum.Parse<AdsDatatypeId>(fields[2]), int.Parse(fields[3], CultureInfo.InvariantCulture));

                // The parent is the earlier symbol with the longest name that this one continues
                // with "." or "[".
                symbol.Parent = all.Where(p => symbol.Name.StartsWith(p.Name + ".", StringComparison.Ordinal)
                        || symbol.Name.StartsWith(p.Name + "[", StringComparison.Ordinal))
                    .OrderByDescending(p => p.Name.Length).FirstOrDefault();
                List<TcAdsSymbolInfo> level = topLevel;
                if (symbol.Parent != null)
                {
                    symbol.ShortName = symbol.Name.Substring(symbol.Parent.Name.Length).TrimStart('.');
                    level = symbol.Parent.Children;
                }
                if (level.Count > 0)
                    level[level.Count - 1].NextSymbol = symbol;
                level.Add(symbol);
                all.Add(symbol);
            }
            _topLevel = topLevel;
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Dispose()
        {
            _topLevel = null;
        }

        public TcAdsSymbolInfoLoader CreateSymbolInfoLoader()
        {
            return new TcAdsSymbolInfoLoader(_topLevel);
        }
    }

    public class TcAdsSymbolInfoLoader
    {
        private readonly List<TcAdsSymbolInfo> _topLevel;

        internal TcAdsSymbolInfoLoader(List<TcAdsSymbolInfo> topLevel)
        {
            _topLevel = topLevel;
        }

        public TcAdsSymbolInfo GetFirstSymbol(bool forceReload)
        {
            return _topLevel.FirstOrDefault();
        }
    }

    public class TcAdsSymbolInfo
    {
        internal readonly List<TcAdsSymbolInfo> Children = new List<TcAdsSymbolInfo>();

        internal TcAdsSymbolInfo(string name, string type, AdsDatatypeId datatype, int size)
        {
            Name = name;
            ShortName = name;
            Type = type;
            Datatype = datatype;
            Size = size;
        }

        public string Name { get; }
        public string ShortName { get; internal set; }
        public string Type { get; }
        public AdsDatatypeId Datatype { get; }
        public int Size { get; }
        public TcAdsSymbolInfo Parent { get; internal set; }
        public TcAdsSymbolInfo NextSymbol { get; internal set; }

        public bool IsArray
        {
            get { return Type.StartsWith("ARRAY", StringComparison.Ordinal); }
        }

        public TcAdsSymbolInfo FirstSubSymbol
        {
            get { return Children.FirstOrDefault(); }
        }

        public IReadOnlyList<TcAdsSymbolInfo> SubSymbols
        {
            get { return Children; }
        }

        public int SubSymbolCount
        {
            get { return Children.Count; }
        }
    }
}
