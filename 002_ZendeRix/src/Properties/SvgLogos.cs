// PLACEHOLDER ART: the platforms' logos are not in the tree; these are plain brand-colour badges.
namespace ZendeRix.Properties
{
    /// <summary>
    /// Small SVG marks for the food-delivery platforms, drawn by the app's SvgToDrawingConverter
    /// (path elements with their fill). Plain brand-colour badges, not the platforms' artwork.
    /// </summary>
    public static class SvgLogos
    {
        /// <summary>Zomato: a red rounded badge with a white "Z".</summary>
        public const string Zomato =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 64 64\" width=\"64\" height=\"64\">" +
            "<path fill=\"#E23744\" d=\"M12 0H52A12 12 0 0 1 64 12V52A12 12 0 0 1 52 64H12A12 12 0 0 1 0 52V12A12 12 0 0 1 12 0Z\"/>" +
            "<path fill=\"#FFFFFF\" d=\"M18 16H46V22L27 42H46V48H18V42L37 22H18Z\"/>" +
            "</svg>";

        /// <summary>Swiggy: an orange rounded badge with a white "S".</summary>
        public const string Swiggy =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 64 64\" width=\"64\" height=\"64\">" +
            "<path fill=\"#FC8019\" d=\"M12 0H52A12 12 0 0 1 64 12V52A12 12 0 0 1 52 64H12A12 12 0 0 1 0 52V12A12 12 0 0 1 12 0Z\"/>" +
            "<path fill=\"#FFFFFF\" d=\"M44 16H24A8 8 0 0 0 24 32H40A2 2 0 0 1 40 36V42H20V48H40A8 8 0 0 0 40 32H24A2 2 0 0 1 24 28V22H44Z\"/>" +
            "</svg>";
    }
}
