// Imported by the files of this part; nothing in it is used.
namespace CALRIVIO.UtilityEngine.Server
{
}
