using System;
using Microsoft.Extensions.Options;

namespace Privivan.Common
{
    /// <summary>
    /// Registered by AddHttpService(options); Configure only rejects a null options object and sets
    /// nothing.
    /// </summary>
    internal class ConfigureHttpServiceOptions : IConfigureOptions<HttpServiceOptions>
    {
        public void Configure(HttpServiceOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            
        }
    }
}
