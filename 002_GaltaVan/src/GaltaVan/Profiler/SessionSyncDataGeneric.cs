using System.Diagnostics.CodeAnalysis;

namespace GaltaVan.Profiler
{
}
