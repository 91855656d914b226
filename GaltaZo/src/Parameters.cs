/*
 * Carries the shared logger and the two command-line flags from Main into the main form.
 */
using System.Windows.Forms;
using System.ServiceModel;
using Core;
using GaltaZo.Properties;

namespace GaltaZo
{
    public struct Parameters
    {
        public Logging log;
        public bool dump;
        public bool doNotAllowExitFromUI;
    }
}
