namespace RpHd49wzeeiJilvbinN;

//The JSON configurations
public class ExtendedConfig : Configuration.BaseConfig
{
}
