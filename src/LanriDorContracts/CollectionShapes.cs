/*
 * Names the three string values that a collection's shape can take.
 */
namespace LanriDor.Contracts;

// Collection shape.
public static class CollectionShapes
{
    public const string Volumes = "volumes";
    public const string Flat = "flat";
    public const string Albums = "albums";
}
