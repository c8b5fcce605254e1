namespace CYTEREX.Properties {
    /// <summary>
    ///   Trida prostredku silneho typu pro vyhledavani lokalizovanych retezcu atd.
    /// </summary>
    // Trida byla vygenerovana automaticky nastrojem ResGen ve verzi 15.0.0.0.
    // Pro zmenu zdrojovych souboru jen spustte ResGen nebo znovu vytvorte sestaveni pomoci nastroje Visual Studio.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Vrati ukladaci tridu ResourceManager pouzivanou touto tridou.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CYTEREX.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   S vyuzitim teto silne typovane tridy prepisuje vlastnost CurrentUICulture aktualniho
        ///   vlakna pro vsechny vyhledavani zdroju prostrednictvim teto tridy prostredku.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Vyhleda lokalizovany prostredek typu System.Drawing.Icon.
        /// </summary>
        internal static System.Drawing.Icon windows_icon {
            get {
                object obj = ResourceManager.GetObject("windows_icon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
    }
}
