namespace iTextSharp.text
{
    /// <summary>The iTextSharp 5 names of the colours and the new line that the code uses, for the same members of iTextSharp.LGPLv2.Core.</summary>
    public static class ITextSharp5Names
    {
        extension(BaseColor)
        {
            public static BaseColor BLACK => BaseColor.Black;
            public static BaseColor BLUE => BaseColor.Blue;
            public static BaseColor DARK_GRAY => BaseColor.DarkGray;
            public static BaseColor GRAY => BaseColor.Gray;
            public static BaseColor LIGHT_GRAY => BaseColor.LightGray;
            public static BaseColor RED => BaseColor.Red;
            public static BaseColor WHITE => BaseColor.White;
        }

        extension(Chunk)
        {
            public static Chunk NEWLINE => Chunk.Newline;
        }
    }
}
