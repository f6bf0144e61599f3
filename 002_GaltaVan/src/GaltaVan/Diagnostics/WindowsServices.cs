using System.Diagnostics.CodeAnalysis;


namespace GaltaVan.Diagnostics
{
}
