using System.Net.NetworkInformation;

namespace GaltaVan.Net
{
}
