using System.Windows.Forms;
using BC.SDKLog;
using FacPUB;
using Tmc.Sdk;
using Tmc.Sdk.Api;

namespace DordaNia
{
}
