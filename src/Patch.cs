namespace Aldara.PastelScrap
{
}
