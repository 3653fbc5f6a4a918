namespace Win32UI
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class LaunchpadView
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal LaunchpadView()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Win32UI.LaunchpadView", typeof(LaunchpadView).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string ConfigureNotConfiguredButton
        {
            get
            {
                return ResourceManager.GetString("ConfigureNotConfiguredButton", resourceCulture);
            }
        }

        internal static string ConfigureNotConfiguredLabel
        {
            get
            {
                return ResourceManager.GetString("ConfigureNotConfiguredLabel", resourceCulture);
            }
        }

        internal static string LaunchpadViewTitle
        {
            get
            {
                return ResourceManager.GetString("LaunchpadViewTitle", resourceCulture);
            }
        }

        internal static string MenuAbout
        {
            get
            {
                return ResourceManager.GetString("MenuAbout", resourceCulture);
            }
        }

        internal static string MenuCheck
        {
            get
            {
                return ResourceManager.GetString("MenuCheck", resourceCulture);
            }
        }

        internal static string MenuClear
        {
            get
            {
                return ResourceManager.GetString("MenuClear", resourceCulture);
            }
        }

        internal static string MenuZaldeVio
        {
            get
            {
                return ResourceManager.GetString("MenuZaldeVio", resourceCulture);
            }
        }

        internal static string MenuHelp
        {
            get
            {
                return ResourceManager.GetString("MenuHelp", resourceCulture);
            }
        }

        internal static string MenuReset
        {
            get
            {
                return ResourceManager.GetString("MenuReset", resourceCulture);
            }
        }

        internal static string MenuService
        {
            get
            {
                return ResourceManager.GetString("MenuService", resourceCulture);
            }
        }

        internal static string MenuViewCache
        {
            get
            {
                return ResourceManager.GetString("MenuViewCache", resourceCulture);
            }
        }

        internal static string ServiceStartButton
        {
            get
            {
                return ResourceManager.GetString("ServiceStartButton", resourceCulture);
            }
        }

        internal static string ServiceStartedLabel
        {
            get
            {
                return ResourceManager.GetString("ServiceStartedLabel", resourceCulture);
            }
        }

        internal static string ServiceStartingLabel
        {
            get
            {
                return ResourceManager.GetString("ServiceStartingLabel", resourceCulture);
            }
        }

        internal static string ServiceStopButton
        {
            get
            {
                return ResourceManager.GetString("ServiceStopButton", resourceCulture);
            }
        }

        internal static string ServiceStoppedLabel
        {
            get
            {
                return ResourceManager.GetString("ServiceStoppedLabel", resourceCulture);
            }
        }

        internal static string ServiceStoppingLabel
        {
            get
            {
                return ResourceManager.GetString("ServiceStoppingLabel", resourceCulture);
            }
        }

        internal static string UserSAMLLabel
        {
            get
            {
                return ResourceManager.GetString("UserSAMLLabel", resourceCulture);
            }
        }
    }
}
