/*
 * Lists the four spawn lists a moon keeps: inside, daytime, nighttime and scrap.
 */
namespace LLLEditor
{
    internal enum LevelList { Inside, Daytime, Nighttime, Scrap }
}
