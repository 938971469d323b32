/*
 * Persistence for string settings maps; AuthTokenStore loads, edits and saves whole maps.
 */
using System.Collections.Generic;

namespace NebulaCommunication.Auth
{
    public interface IAuthTokenSettingsStore
    {
        void Save(Dictionary<string, string> settings);

        Dictionary<string, string> Load();
    }
}
