/*
 * Rewrites successful POST responses so that HTML and CSS bodies, and theme URLs in JavaScript
 * served under /js, point at a CDN configured per store. Invoke first asks ShouldModifyContent,
 * which filters by method, status code and path and loads the store's CDNSettings; if that check
 * fails, the request passes straight through. Otherwise the downstream response is buffered in a
 * memory stream and the original body stream is put back. The buffered body is then rewritten,
 * either through CDNConnectorUpdater or by a string replace, or copied back unchanged. Responses
 * with a Content-Encoding other than identity are always copied back unchanged, because the body
 * is handled as text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using MelveVo.Plugin.Misc.CDNConnector.Extensions;
using MelveVo.Plugin.Misc.CDNConnector.Logger;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.CDNConnector.Infrastructure;

public class CDNConnectorMiddleware {
    private readonly RequestDelegate _next;
    /// <summary>
    /// Set by ShouldModifyContent when the store's settings turn debug info on, and read by Log.
    /// </summary>
    private bool _debug;
    private DebugLogger _logger;

    public CDNConnectorMiddleware(RequestDelegate next) {
        _next = next;
    }

    /// <summary>
    /// Writes only when debug is on and a logger exists; otherwise it does nothing.
    /// </summary>
    private async Task Log(string message) {
        if (_debug && _logger != null) {
            await _logger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// Returns the settings with the decision so Invoke does not load them again; settings stays
    /// null when a check fails before they are loaded.
    /// </summary>
    private async Task<(bool, CDNSettings)> ShouldModifyContent(HttpContext context) {
        CDNSettings settings = null;

        // nur POST-Anfragen behandeln
        if (context.Request.Method != "POST" && context.Request.Method != "post") { return (false, settings); }

        // nur bei erfolgreichen Antworten ändern
        if (context.Response.StatusCode != StatusCodes.Status200OK) { return (false, settings); }

        // Standard-URLs ausschließen, auch global.asmx...
        if (context.Request.Path.StartsWithSegments("/Admin")) { return (false, settings); }
        if (context.Request.Path.StartsWithSegments("/ckeditor")) { return (false, settings); }
        if (context.Request.Path.StartsWithSegments("/kendoui")) { return (false, settings); }
        if (context.Request.Path.StartsWithSegments("/global.asmx")) { return (false, settings); }

        // Settings are loaded per store, so without a current store nothing is rewritten.
        var store = await EngineContext.Current.Resolve<IStoreContext>().GetCurrentStoreAsync();
        if (store == null) { return (false, settings); }

        settings = await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<CDNSettings>(store.Id);

        if (!settings.Enable) { return (false, settings); }

        if (settings.showDebugInfo) {
            _debug = settings.showDebugInfo;
            _logger = new DebugLogger(_debug);
        }

        return (true, settings);
    }

    public async Task Invoke(HttpContext context) {
        var (shouldModify, settings) = await ShouldModifyContent(context);
        if (!shouldModify) {
            await _next(context);
            return;
        }

        var request = context.Request;
        var response = context.Response;

        // read original body content and create a new one
        using var responseBodyMemoryStream = new MemoryStream();
        var originalBody = response.Body;
        // The memory stream makes later middleware write into a buffer that can be read and
        // rewritten before anything reaches the client.
        response.Body = responseBodyMemoryStream;
        try {
            await _next(context);
        } catch {
            // On an exception the original stream is restored before rethrowing, so outer handlers
            // write to the real response.
            response.Body = originalBody;
            responseBodyMemoryStream.Clear();
            throw;
        }

        // The bytes are copied out before the buffer is cleared.
        var bodyBytes = responseBodyMemoryStream.ToArray();
        var contentLength = bodyBytes.Length;

        var modified = false;
        response.Body = originalBody;
        responseBodyMemoryStream.Clear();

        // An empty body needs no rewrite, and nothing is copied back.
        if (contentLength == 0) { return; }

        // Ermitteln der Inhaltstype und Charset
        string mediaType = null;
        Encoding encoding = null;
        // For example "text/html; charset=utf-8" gives mediaType text/html and a UTF-8 encoding;
        // without a charset parameter the encoding stays null.
        if (response.ContentType != null && MediaTypeHeaderValue.TryParse(response.ContentType, out var typedContentType)) {
            mediaType = typedContentType.MediaType.Value.ToLowerInvariant();
            encoding = typedContentType.Encoding;
        }

        // Wenn wir kein Encoding ermitteln konnten, dann nehmen wir angesichts der Konsistenz von nopCommerce UTF-8 an.
        if (encoding == null) {
            encoding = Encoding.Default;
        }

        var headers = response.Headers;

        // Prüfung, ob das aktuelle den Anfagenkriterien entspricht
        if (this.CheckDecompress(headers)) {

            // Content-Kompression wird nicht unterstützt, also in den Debuglogger schreiben und die Anfrage abbrechen, damit das Original-Dokument gesendet wird...
            if (_debug) {
                await Log($"{request.Path.Value} - {response.Headers["Content-Encoding"]}");
            }
            // Compressed bytes can't be decoded as text, so they are forwarded exactly as
            // received.
            await originalBody.WriteAsync(bodyBytes, 0, contentLength);
            return;
        }

        var body = encoding.GetString(bodyBytes);

        // HTML and CSS go through CDNConnectorUpdater; JavaScript is rewritten only for paths
        // under /js, and only when the picture CDN is enabled with a URL.
        if (mediaType is not null && this.IsCDNMediaType(mediaType)) {
            body = await new CDNConnectorUpdater(context, encoding, settings).UpdateAsync(body);
            modified = true;
        } else if (mediaType == "text/javascript") {
            if (context.Request.Path.StartsWithSegments("/js")) {
                if (settings.EnableCDNPicture && !String.IsNullOrWhiteSpace(settings.CDNPictureUrl)) {
                    var searchValue = context.Request.Scheme + "://" + context.Request.Host.ToString() + "/Themes";
                    if (body.Contains(searchValue)) {
                        // Only occurrences right after a double or single quote are replaced, so
                        // string literals lose scheme and host; "Themes" is appended directly to
                        // CDNPictureUrl, so that URL needs its own trailing slash.
                        body = body.Replace(@$"""{searchValue}", @$"""{settings.CDNPictureUrl}Themes");
                        body = body.Replace(@$"'{searchValue}", @$"'{settings.CDNPictureUrl}Themes");
                        modified = true;
                    }
                }
            }
        }

        if (modified) {
            var newBodyBytes = encoding.GetBytes(body);
            var length = newBodyBytes.Length;
            // Content-Length is set again because the re-encoded body can differ in size from the
            // buffered one.
            headers["Content-Length"] = length.ToString();
            await originalBody.WriteAsync(newBodyBytes, 0, length);
        }
        if (!modified) {
            // Unmodified responses get their original bytes back, so other media types and
            // unmatched scripts pass through intact.
            await originalBody.WriteAsync(bodyBytes, 0, contentLength);
        }
    }

    /// <summary>
    /// Any value other than identity, such as gzip, counts as compressed; the whole header value is
    /// compared, so "gzip, identity" also counts.
    /// </summary>
    private bool CheckDecompress(IHeaderDictionary headers) {
        if (headers.ContainsKey("Content-Encoding")) {
            var encodingValues = headers["Content-Encoding"];
            return !encodingValues.ToString().Equals("identity", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Matching is exact, so Invoke lowercases the media type before calling.
    /// </summary>
    private bool IsCDNMediaType(string mediaType) {
        return new string[] { "text/html", "text/css" }.Contains(mediaType);
    }
}
