namespace GaltaVan.Threading
{
}
