namespace RpHd49wzeeiJilvbinN;

//The JSON configurations
public class ExtendedConfig : Q86PQ7tQS1EZprGdvZp.BaseConfig
{
}
