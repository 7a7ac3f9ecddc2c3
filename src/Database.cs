/*
 * Wraps one private ODatabase field and exposes no members.
 */
using Orient.Client;
using Orient.Client.API.Query;
using Orient.Client.API.Types;

namespace DynamoBIMCookbook
{
    internal class Database
    {
        ODatabase _dB;
    }
}
