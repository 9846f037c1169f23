namespace Ivr.Common.IvrConfig
{
    public enum ConfigValueTypes
    {
        /// <summary>
        /// Invalid is 0, so a default-initialized value reads as Invalid.
        /// </summary>
        Invalid = 0,
        StringVal,
        IntVal,
        LongVal,
        BoolVal,
        StringList,
        StringDict, // combination of StringVal and StringList: if the value has a space, it will be split into a list
        StringDictDict  // 'Dict<string,Dict<string,string>>'
    }
}
