/*
 * Through RunInstaller, the install tools find this class and add the service installers
 * configured by InitializeComponent.
 */
using System.Configuration.Install;
using System.ComponentModel;

namespace GraphiteForwarder
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }


    }
}
