/*
 * Resolves access tokens to configured applications. The constructor flattens every application's
 * tokens into one dictionary; token lookups hit that dictionary directly, while id lookups scan
 * its values.
 */
using System.Collections.Generic;
using System.Linq;

namespace FileHoster.Services
{
    public class ApplicationResolver : IApplicationResolver
    {
        private readonly Dictionary<string, IApplication> _applicationKeys;

        public ApplicationResolver(IEnumerable<IApplication> applications)
        {
            _applicationKeys = new Dictionary<string, IApplication>();

            foreach (var application in applications)
            {
                foreach (var accessToken in application.AccessTokens)
                {
                    // Dictionary.Add throws ArgumentException on a repeated key, so one token
                    // listed twice, by one or two applications, makes construction fail.
                    _applicationKeys.Add(accessToken, application);
                }
            }
        }

        public IApplication GetApplicationByToken(string token)
        {
            if (token == null)
            {
                return null;
            }

            IApplication application;
            return _applicationKeys.TryGetValue(token, out application) ? application : null;
        }

        public IApplication GetApplicationById(string id)
        {
            // An application with no tokens never enters the dictionary and is not found here; one
            // with several tokens appears once per token, and the first match is returned.
            return _applicationKeys.Values.FirstOrDefault(app => app.Id == id);
        }

    }
}
