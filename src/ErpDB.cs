using System.Windows.Forms;
using BC.SDKLog;
using FacPUB;

namespace DordaNia
{
}
