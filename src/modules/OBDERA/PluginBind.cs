/*
 * Holds plugin method items and their parameter definitions, and turns them into two outputs: the
 * method items with only visible parameters, and a view binding list. Each visible parameter is
 * tied to a UI control through a name derived from its Sub and Name. Parameters with Visible false
 * appear in neither output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using PelteTor;
using PelteTor.DataDef;

namespace PelteTor.Modules.OBDERAModule
{
    public class PluginBind
    {
        public class PluginMtdItem : MtdItem
        {
            private List<PluginParamDef> pluginParams;
            public PluginMtdItem()
            {
                // Starts as an empty list so a new item never has null Params unless a caller
                // assigns null.
                pluginParams = new List<PluginParamDef>();
            }
            public List<PluginParamDef> Params
            {
                get
                {
                    return pluginParams;
                }
                set
                {
                    pluginParams = value;
                }
            }
        }
        public class PluginParamDef : MtdItem.ParamDef
        {
            public PluginParamDef()
            {
                // A new parameter starts with Sub -1, visible and enabled, so it is bound by
                // default until a caller changes these.
                this.Sub = -1;
                this.Visible = true;
                this.Enable = true;
            }
            private string GetCtrlName(int sub, string name)
            {
                // Sub and Name are concatenated before hashing, e.g. Sub -1 and Name "Speed" hash
                // the string "-1Speed", so the same name under different Sub values gets different
                // control names.
                int hash = $"{sub}{name}".GetHashCode();
                return $"OBDERA_{Math.Abs(hash)}";
            }
            public string CtrlName
            {
                get
                {
                    return GetCtrlName(Sub, Name);
                }
            }
            public int Sub { get; set; }
            public bool Visible { get; set; }
            public bool Enable { get; set; }
            public int AI { get; set; }
        }

        public PluginBind()
        {
            // Starts empty, so both getters return empty results until items are added.
            PluginMtdItems = new List<PluginMtdItem>();
        }
        public List<PluginMtdItem> PluginMtdItems { get; set; }

        /// <summary>
        /// 取得已綁定函式庫項目
        /// </summary>
        public List<MtdItem> GetMtdItems()
        {
            // Each item's MtdItem-typed Params is assigned in place, so the returned list holds
            // the same instances as PluginMtdItems, not copies.
            return PluginMtdItems.Select(
                          x => { ((MtdItem)x).Params = x.Params.Where(e => e.Visible).Cast<MtdItem.ParamDef>().ToList(); return x as MtdItem; }
                      ).ToList();
        }
        private string GetCtrlName(PluginParamDef pluginParamDef)
        {
            return $"OBDERA_{pluginParamDef.Name}";
        }
        /// <summary>
        /// 取得檢視綁定
        /// </summary>
        public ViewState GetMtdView()
        {
            var viewState = new ViewState();
            foreach (var item in PluginMtdItems)
            {
                item.Params.ForEach(x =>
                {
                    if (x.Visible)
                    {
                        // Type "bool" binds the control's Checked property, and any other type
                        // binds Text.
                        if (x.Type == "bool")
                        {
                            viewState.BindList.Add(new ViewItem()
                            {
                                name = item.Name,
                                subname = x.Name,
                                ctrlname = x.CtrlName,
                                element = "Checked",
                            });
                        }
                        else
                        {
                            viewState.BindList.Add(new ViewItem()
                            {
                                name = item.Name,
                                subname = x.Name,
                                ctrlname = x.CtrlName,
                                element = "Text",
                            });
                        }
                    }
                });
            }
            // The bindings follow the order of items, then the order of parameters within each
            // item.
            return viewState;
        }
    }
}
