namespace SoltaLor.Converters
{
    /// <summary>
    /// The aspect-ratio converter for the wide news banner, with the height cap lifted so a wide
    /// carousel keeps its ratio.
    /// </summary>
    public class BannerAspectRatioConverter : AspectRatioConverter
    {
        public BannerAspectRatioConverter()
        {
            MaxHeight = 10000d;
        }
    }
}
