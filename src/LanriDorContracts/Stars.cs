/*
 * Holds the ends of a star rating: zero means unrated, five is highest.
 */
namespace LanriDor.Contracts;

public static class Stars
{
    public const int Unrated = 0;
    public const int Maximum = 5;
}
