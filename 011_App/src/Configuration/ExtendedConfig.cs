namespace Configuration;

//The JSON configurations
public class ExtendedConfig : Configuration.BaseConfig
{
}
