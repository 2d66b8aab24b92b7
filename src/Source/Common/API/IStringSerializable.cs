/*
 * Types that round-trip through one string via ToString and FromString.
 */
namespace OutfitTool.API1;

public interface IStringSerializable
{
    string ToString();

    IStringSerializable FromString(string input);
}
