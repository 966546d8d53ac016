/*
 * Registry subkey paths, each written out in full under the same root; only RegkeyRoot ends with a
 * backslash, and the hive is not chosen here.
 */
namespace NorneTia;

public class PribedexRegistry
{
    public const string RegkeyRoot = "Software\\Pribedex3\\";

    public const string RegkeySessionId = "Software\\Pribedex3\\vst";

    public const string RegkeySession = "Software\\Pribedex3\\vss";

    public const string RegkeyImportedToken = "Software\\Pribedex3\\it";

    public const string RegkeySkipVersion = "Software\\Pribedex3\\skip";

    public const string RegkeyTermTrial = "Software\\Pribedex3\\su";
}
