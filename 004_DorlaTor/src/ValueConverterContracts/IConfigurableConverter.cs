/*
 * Contract for converting a source object with the help of a separate configuration object.
 */
namespace ValueConverterContracts
{
    public interface IConfigurableConverter
    {
        object Convert(object source, object configuration);
    }
}
