using GaltaVan.Diagnostics;

namespace GaltaVan.Diagnostics
{
}
