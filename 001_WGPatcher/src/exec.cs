/*
 * Holds shared pieces: the Action base that Main dispatches to, the Config store of default match
 * properties read from config.xml, and extension helpers for NDF data. Config.Load fills
 * DefaultMatchConditions, keyed by ndf path and then by table name. GetMatchProperties reads it
 * back with a fallback, so it still works before Load or after a failed Load. The extensions save
 * an edited NdfBinary back into its archive and find a collection element by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WGPatcher
{
    public abstract class Action
    {
        /// <summary>
        /// Main prints Help instead of calling Apply when fewer arguments than this follow the
        /// action name.
        /// </summary>
        public int RequiredArgCount { get; private set; }

        protected Action(int requiredArgCount)
        {
            this.RequiredArgCount = requiredArgCount;
        }

        public abstract void Apply(string[] args);
        public abstract IList<string> Help();
    }

    static class Config
    {
        public static Dictionary<string, Dictionary<string, List<string>>> DefaultMatchConditions { get; private set; }

        /// <summary>
        /// Creating the dictionary here keeps GetMatchProperties usable when Load fails or is never
        /// called.
        /// </summary>
        static Config()
        {
            DefaultMatchConditions = new Dictionary<string, Dictionary<string, List<string>>>();
        }

        /// <summary>
        /// Returns false on any exception, such as a missing file or a missing defaultmatches
        /// element; entries added before the failure stay in place.
        /// </summary>
        public static bool Load()
        {
            try
            {
                System.Xml.Linq.XDocument doc = System.Xml.Linq.XDocument.Load("config.xml");
                foreach (var ele in doc.Root.Element("defaultmatches").Elements("defaultmatch"))
                {
                    // An element counts only with non-blank ndf and table attributes.
                    if(!(ele.Attribute("ndf") !=null
                        && !string.IsNullOrWhiteSpace(ele.Attribute("ndf").Value)
                        && ele.Attribute("table") != null
                        && !string.IsNullOrWhiteSpace(ele.Attribute("table").Value)))
                    {
                        Console.WriteLine("WARNING: config.xml default match conditions include an incomplete defaultmatch element; it will be ignored");
                        continue;
                    }

                    if(!DefaultMatchConditions.ContainsKey(ele.Attribute("ndf").Value))
                    {
                        DefaultMatchConditions[ele.Attribute("ndf").Value] = new Dictionary<string, List<string>>();
                    }

                    // A repeated ndf and table pair triggers a warning, and the later set replaces
                    // the earlier one when it is stored below.
                    if(DefaultMatchConditions[ele.Attribute("ndf").Value].ContainsKey(ele.Attribute("table").Value))
                    {
                        Console.WriteLine("WARNING: Multiple sets of default match conditions specified for {0}:{1}, the final set will be used",
                            ele.Attribute("ndf").Value,
                            ele.Attribute("table").Value);
                    }

                    var props = new List<string>();
                    foreach (var prop in ele.Elements("matchcondition"))
                    {
                        if (prop.Attribute("property") == null || String.IsNullOrWhiteSpace(prop.Attribute("property").Value))
                        {
                            Console.WriteLine("WARNING: config.xml default match conditions for {0} include an element with no property; it will be ignored",
                                ele.Attribute("table").Value);
                            continue;
                        }

                        props.Add(prop.Attribute("property").Value);
                    }

                    // A set with no usable properties is not stored, so an earlier set for the
                    // same pair is kept, or GetMatchProperties falls back.
                    if (props.Count == 0)
                    {
                        Console.WriteLine("WARNING: config.xml default match conditions for {0} include no properties; the system default will be used",
                            ele.Attribute("table").Value);
                        continue;
                    }

                    DefaultMatchConditions[ele.Attribute("ndf").Value][ele.Attribute("table").Value] = props;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a new list: a copy of the configured properties, or the single entry __order
        /// when the ndf path and table have none.
        /// </summary>
        public static IEnumerable<string> GetMatchProperties(string ndfbinPath, string tableName)
        {
            List<string> retList = new List<string>();
            if (DefaultMatchConditions.ContainsKey(ndfbinPath) && DefaultMatchConditions[ndfbinPath].ContainsKey(tableName))
            {
                retList.AddRange(DefaultMatchConditions[ndfbinPath][tableName]);
            }
            else
            {
                retList.Add("__order");
            }
            return retList;
        }
    }

    static class Extensions
    {
        /// <summary>
        /// Serializes the NDF binary to memory, keeping the header's compression setting, and
        /// replaces the content file in the archive with the result.
        /// </summary>
        public static void Save(this moddingSuite.Model.Ndfbin.NdfBinary b, moddingSuite.BL.EdataManager em, moddingSuite.Model.Edata.EdataContentFile ef)
        {
            byte[] outData; 
            var bw = new moddingSuite.BL.Ndf.NdfbinWriter();
            using (var ms = new System.IO.MemoryStream())
            {
                bw.Write(ms, b, b.Header.IsCompressedBody);
                outData = ms.ToArray();
            }
            em.ReplaceFile(ef, outData);
        }

        /// <summary>
        /// The lookup kind is chosen from the first element, so an empty collection throws. For
        /// maps, exactly one map key's string form must equal key. Otherwise key is parsed as a
        /// zero-based index, so 2 gives the third element and a non-numeric key throws.
        /// </summary>
        public static moddingSuite.Model.Ndfbin.CollectionItemValueHolder FindListElement(this moddingSuite.Model.Ndfbin.Types.AllTypes.NdfCollection target, string key)
        {
            if(target.First().Value.Type == moddingSuite.Model.Ndfbin.Types.NdfType.Map)
            {
                var innerMap = (moddingSuite.Model.Ndfbin.Types.AllTypes.NdfMap)target.Single(le => ((moddingSuite.Model.Ndfbin.Types.AllTypes.NdfMap)le.Value).Key.Value.ToString() == key).Value;
                return (moddingSuite.Model.Ndfbin.MapValueHolder)innerMap.Value;
            }
            else
            {
                return target.ElementAt(Int32.Parse(key));
            }
        }
    }
}
