using GaltaVan.Serialization;

namespace GaltaVan.Threading
{
}
