/*
 * Rewrites a rendered HTML page so that image, script and stylesheet references point at
 * configured CDN base URLs. UpdateAsync runs up to five scanning passes over the page text held in
 * _curHtml, which stays unchanged while they run. Each pass (HandleCDN) finds a space followed by
 * an attribute name, GetNextHTMLCDN cuts the fragment up to the next '>', GetCDNURL pulls the
 * attribute value out of it, and CheckCDN filters by file type and rewrites a current-host or
 * root-relative prefix. Accepted fragments and their rewritten text collect in _indexList and are
 * substituted into the page in list order only after all passes finish.
 */
using System.Text;
using MelveVo.Plugin.Misc.CDNConnector.Extensions;
using MelveVo.Plugin.Misc.CDNConnector.Logger;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.CDNConnector.Infrastructure;

/// <summary>
/// Updater
/// </summary>
public class CDNConnectorUpdater
{
    #region UpdaterState class

    /// <summary>
    /// UpdaterState
    /// </summary>
    private class UpdaterState
    {
        /// <summary>
        /// index
        /// </summary>
        private int index;
        /// <summary>
        /// gets or sets the index
        /// </summary>
        public int Index
        {
            // Position of the attribute match that produced this entry; UpdateAsync substitutes by
            // SourceText alone, so Index does not limit where the replacement lands.
            get { return index; }
            set { index = value; }
        }
        /// <summary>
        /// sourceText
        /// </summary>
        private string sourceText;
        /// <summary>
        /// gets or sets the sourceText
        /// </summary>
        public string SourceText
        {
            // Fragment as cut from the page, from the space before the attribute through the
            // closing '>'; every identical occurrence in the page is replaced, not only the one at
            // Index.
            get { return sourceText; }
            set { sourceText = value; }
        }
        /// <summary>
        /// newText
        /// </summary>
        private string newText;
        /// <summary>
        /// gets or sets the newText
        /// </summary>
        public string NewText
        {
            // Rewritten fragment from CheckCDN; never blank, since HandleCDN records only
            // non-blank results.
            get { return newText; }
            set { newText = value; }
        }
    }

    #endregion

    /// <summary>
    /// CDNInfo
    /// </summary>
    private enum CDNInfo
    {
        /// <summary>
        /// Src
        /// </summary>
        Src = 0,
        /// <summary>
        /// JS
        /// </summary>
        JS = 1,
        /// <summary>
        /// CSS
        /// </summary>
        CSS = 3,
        /// <summary>
        /// Background
        /// </summary>
        Background = 4,
        /// <summary>
        /// BackgroundImage
        /// </summary>
        BackgroundImage = 5,
    }

    /// <summary>
    /// HttpContext
    /// </summary>
    private HttpContext _httpContext;
    /// <summary>
    /// encoding
    /// </summary>
    private Encoding _encoding;
    /// <summary>
    /// cdnSettings
    /// </summary>
    private CDNSettings _cdnSettings;
    /// <summary>
    /// logger
    /// </summary>
    private ILogger _logger;
    /// <summary>
    /// curHTML
    /// </summary>
    private string _curHtml;
    /// <summary>
    /// requestPath
    /// </summary>
    private string _requestPath;
    /// <summary>
    /// showDebugInfo
    /// </summary>
    private bool _showDebugInfo;
    /// <summary>
    /// debug logger
    /// </summary>
    private DebugLogger _debugLogger;
    /// <summary>
    /// _indexList
    /// </summary>
    private List<UpdaterState> _indexList = new List<UpdaterState>();

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="encoding">Encoding</param>
    /// <param name="cdnSettings">CDN Settings</param>
    public CDNConnectorUpdater(HttpContext context, Encoding encoding, CDNSettings cdnSettings)
    {
        // _indexList is never cleared, so each UpdateAsync call on the same instance also
        // re-applies the entries recorded by earlier calls.
        _httpContext = context;
        _encoding = encoding;
        _cdnSettings = cdnSettings;
        _showDebugInfo = _cdnSettings.showDebugInfo;

        // The debug logger is created only when debug output is on; LogAsync checks it for null.
        if (_cdnSettings.showDebugInfo)
        {
            _debugLogger = new DebugLogger(_showDebugInfo);
        }

        _requestPath = context.Request.Path.Value;
        // Platform logger resolved from the engine context, used only in UpdateAsync's catch
        // block.
        _logger = EngineContext.Current.Resolve<ILogger>();
    }


    /// <summary>
    /// Log a message
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    private async Task LogAsync(string message)
    {
        // Messages are dropped unless debug output is on and the debug logger exists.
        if (_showDebugInfo && _debugLogger != null)
        {
            await _debugLogger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// Check cdn result
    /// </summary>
    /// <param name="sourceText">source text holding the attribute</param>
    /// <param name="store">Store</param>
    /// <param name="cdnUrl">CDN URL</param>
    /// <param name="attribute">attribute name</param>
    /// <param name="cdnInfo">CDN Info type</param>
    /// <param name="index">index of the source text in the HTML</param>
    /// <returns>the cdn result</returns>
    private string CheckCDN(string sourceText, Store store, string cdnUrl, string attribute, CDNInfo cdnInfo, int index)
    {
        // Background fragments are not parsed: each occurrence of the current scheme, host and
        // slash after url=, src=, href=, from= or a single quote becomes the picture CDN base. The
        // fragment is returned even when nothing matched, so HandleCDN records it and the later
        // replacement swaps it for identical text.
        if (cdnInfo == CDNInfo.Background)
        {
            //replace storeurl
            var reqUrl = _httpContext.Request.Scheme + "://" + _httpContext.Request.Host.ToString() + "/";

            sourceText = sourceText.Replace("url=" + reqUrl, "url=" + _cdnSettings.CDNPictureUrl);
            sourceText = sourceText.Replace("src=" + reqUrl, "src=" + _cdnSettings.CDNPictureUrl);
            sourceText = sourceText.Replace("href=" + reqUrl, "href=" + _cdnSettings.CDNPictureUrl);
            sourceText = sourceText.Replace("from=" + reqUrl, "from=" + _cdnSettings.CDNPictureUrl);
            sourceText = sourceText.Replace("'" + reqUrl, "'" + _cdnSettings.CDNPictureUrl);
            return sourceText;
        }

        // sep receives the opening quote, or stays empty for an unquoted value; a blank URL means
        // no usable value, e.g. the fragment has no '>' or the attribute lies after it.
        var srcOldURL = GetCDNURL(sourceText, attribute, out var sep);
        if (string.IsNullOrWhiteSpace(srcOldURL))
        {
            return "";
        }
        // The match pattern becomes name, '=' and quote (for example src=") so the rewrites below
        // touch only the start of this attribute's value, not other URLs in the fragment.
        attribute = attribute + "=" + sep;


        // The JS pass shares the src attribute with the Src pass; it keeps only values ending in
        // .js or naming the javascript MIME type, whatever the tag.
        if (cdnInfo == CDNInfo.JS)
        {
            if (!srcOldURL.EndsWith(".js", StringComparison.InvariantCultureIgnoreCase) && !srcOldURL.Contains("application/x-javascript", StringComparison.InvariantCultureIgnoreCase))
            {
                return "";
            }
        }
        else if (cdnInfo == CDNInfo.CSS)
        {
            // Stylesheets and the font files they load are accepted: .css, text/css, .woff, .woff2
            // and .ttf.
            var isvalid = false;
            if (srcOldURL.EndsWith(".css", StringComparison.InvariantCultureIgnoreCase))
            {
                isvalid = true;
            }
            else if (srcOldURL.Contains("text/css", StringComparison.InvariantCultureIgnoreCase))
            {
                isvalid = true;
            }
            else if (srcOldURL.EndsWith(".woff", StringComparison.InvariantCultureIgnoreCase))
            {
                isvalid = true;
            }
            else if (srcOldURL.EndsWith(".woff2", StringComparison.InvariantCultureIgnoreCase))
            {
                isvalid = true;
            }
            else if (srcOldURL.EndsWith(".ttf", StringComparison.InvariantCultureIgnoreCase))
            {
                isvalid = true;
            }
            if (!isvalid) return "";
        }
        else
        {
            if (cdnInfo == CDNInfo.BackgroundImage)
            {
                // Only PNG values are rewritten in the background-image pass.
                if (!srcOldURL.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase)) return "";
            }
            else if (cdnInfo == CDNInfo.Src)
            {
                //script and iframe sources are no pictures
                var tag = _curHtml.AsSpan(_curHtml.LastIndexOf('<', index) + 1);
                // The Src pass walks back from the match to the nearest '<' and skips script and
                // iframe tags, leaving script sources to the JS pass.
                if (tag.StartsWith("script", StringComparison.InvariantCultureIgnoreCase) || tag.StartsWith("iframe", StringComparison.InvariantCultureIgnoreCase)) return "";
            }
        }

        // isDone marks that a nested check produced text; the prefix rules below then work on that
        // text and fall back to it when none matches.
        var isDone = false;

        if (cdnInfo == CDNInfo.Src)
        {
            // With a non-empty name and a slash followed by the quote (any slash when unquoted),
            // the check reruns with an empty name, so GetCDNURL matches the first space; the
            // nested call cannot recurse again because its attribute equals "=" plus sep.
            if (attribute != "=" + sep && sourceText.Contains("/" + sep))
            {
                var newCDNText = CheckCDN(sourceText, store, cdnUrl, "", cdnInfo, index);
                if (!string.IsNullOrWhiteSpace(newCDNText))
                {
                    sourceText = newCDNText;
                    isDone = true;
                }
            }
        }

        var urlPrefix = "https://" + _httpContext.Request.Host.ToString() + "/";

        if (srcOldURL.StartsWith(urlPrefix, StringComparison.InvariantCultureIgnoreCase))
        {
            return sourceText.Replace(attribute + urlPrefix, attribute + cdnUrl);
        }

        // Same rewrite for plain http; the host comparison ignores case.
        urlPrefix = "http://" + _httpContext.Request.Host.ToString() + "/";

        if (srcOldURL.StartsWith(urlPrefix, StringComparison.InvariantCultureIgnoreCase))
        {
            return sourceText.Replace(attribute + urlPrefix, attribute + cdnUrl);
        }

        // Next, the store's configured URL, when set, is treated as a prefix the same way.
        if (!string.IsNullOrWhiteSpace(store.Url) && srcOldURL.StartsWith(store.Url, StringComparison.InvariantCultureIgnoreCase))
        {
            return sourceText.Replace(attribute + store.Url, attribute + cdnUrl);
        }
        else
        {
            if (srcOldURL.StartsWith("www.", StringComparison.InvariantCultureIgnoreCase))
            {
                urlPrefix = "www." + _httpContext.Request.Host.ToString() + "/";
                if (srcOldURL.StartsWith(urlPrefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    return sourceText.Replace(attribute + urlPrefix, attribute + cdnUrl);
                }

                if (urlPrefix.StartsWith("w", StringComparison.InvariantCultureIgnoreCase))
                {
                    urlPrefix = urlPrefix.Replace("w", "www.");
                    if (srcOldURL.StartsWith(urlPrefix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return sourceText.Replace(attribute + urlPrefix, attribute + cdnUrl);
                    }
                }

                if (isDone)
                {
                    return sourceText;
                }
                else
                {
                    return "";
                }
            }
            else if (!srcOldURL.StartsWith("//", StringComparison.InvariantCultureIgnoreCase))
            {
                // Root-relative paths lose their leading slash to the CDN base, e.g.
                // src="/images/a.png" becomes src="{cdnUrl}images/a.png"; protocol-relative //
                // values and relative paths without a slash fall through.
                if (srcOldURL.StartsWith("/", StringComparison.InvariantCultureIgnoreCase))
                {
                    return sourceText.Replace(attribute + "/", attribute + cdnUrl);
                }

                urlPrefix = "/";
                if (srcOldURL.StartsWith(urlPrefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    return sourceText.Replace(attribute + urlPrefix, attribute + cdnUrl);
                }
            }
        }

        // No rule matched: return the nested Src result if there is one, else blank so nothing is
        // recorded.
        if (isDone)
        {
            return sourceText;
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Handle CDN
    /// </summary>
    /// <param name="store">Store</param>
    /// <param name="cdnInfo">CDN info type</param>
    private void HandleCDN(Store store, CDNInfo cdnInfo)
    {
        // Each pass picks the CDN base and the attribute to search: the picture base for src,
        // background and background-image, the JS base for src, the CSS base for href.
        var cdnUrl = "";
        var srcAttribute = "";
        switch (cdnInfo)
        {
            case CDNInfo.Src:
                cdnUrl = _cdnSettings.CDNPictureUrl;
                srcAttribute = "src";
                break;
            case CDNInfo.Background:
                cdnUrl = _cdnSettings.CDNPictureUrl;
                srcAttribute = "background";
                break;
            case CDNInfo.BackgroundImage:
                cdnUrl = _cdnSettings.CDNPictureUrl;
                srcAttribute = "background-image";
                break;
            case CDNInfo.JS:
                cdnUrl = _cdnSettings.CDNJSUrl;
                srcAttribute = "src";
                break;
            case CDNInfo.CSS:
                cdnUrl = _cdnSettings.CDNCSSUrl;
                srcAttribute = "href";
                break;
        }

        var startIndex = 0;
        var nextIndex = 0;
        // Matches are plain text searches for a space plus the name, so they also hit style text
        // or page content, and " background" also matches " background-image".
        var hasNext = _curHtml.Contains(" " + srcAttribute);
        while (hasNext)
        {
            // startIndex comes back as the match position and nextIndex as the '>' ending the
            // fragment; a blank fragment ends the pass.
            var sourceText = GetNextHTMLCDN(srcAttribute, ref startIndex, ref nextIndex);
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                break;
            }

            //check CDN
            var newCDNText = CheckCDN(sourceText, store, cdnUrl, srcAttribute, cdnInfo, startIndex);
            // Only non-blank results are recorded; scanning always reads the original page because
            // _curHtml changes only after all passes.
            if (!string.IsNullOrWhiteSpace(newCDNText))
            {
                //Record into index list
                _indexList.Add(new UpdaterState() { Index = startIndex, SourceText = sourceText, NewText = newCDNText });
            }

            // Resuming at the closing '>' keeps the next search from returning the same match; the
            // loop ends when no later match exists.
            startIndex = nextIndex;
            hasNext = _curHtml.IndexOf(" " + srcAttribute, nextIndex) > 0;
        }
    }

    /// <summary>
    /// Get next CDN source HTML
    /// </summary>
    /// <param name="attribute">attribute name</param>
    /// <param name="start">start index</param>
    /// <param name="end">end index</param>
    /// <returns></returns>
    private string GetNextHTMLCDN(string attribute, ref int start, ref int end)
    {
        // Offset past the space, name, '=' and opening quote, e.g. 6 for src, so the search for
        // '>' starts inside the value.
        var moveNext = attribute.Length + 3;
        // The loop body runs at most once: it is skipped only when no match exists (start and
        // prevEnd both -1) and otherwise returns on the first pass.
        start = _curHtml.IndexOf(" " + attribute, start);
        var prevStart = start;
        var prevEnd = -1;
        while (prevStart != prevEnd)
        {
            prevEnd = start;

            //end with "
            end = _curHtml.IndexOf(">", start + moveNext);
            var movenext2 = 1;
            // With no later '>' in the page, the fragment ends at the next single quote after '=';
            // GetCDNURL finds no '>' in such a fragment and yields no URL.
            if (end == -1)
            {
                //end with '
                end = _curHtml.IndexOf("'", start + attribute.Length + 2);
                movenext2 = 1;
            }

            if (start == -1)
            {
                return "";
            }

            if (end == -1)
            {
                return "";
            }

            if (start > end)
            {
                return "";
            }

            // The end character is included: for <img class="a" src="/x.png"> and src the fragment
            // is  src="/x.png">.
            return _curHtml.Substring(start, end - start + movenext2);
        }

        return "";
    }

    /// <summary>
    /// Get CDN URL
    /// </summary>
    /// <param name="source">Source</param>
    /// <param name="attribute">attribute name</param>
    /// <param name="sep">separator</param>
    /// <returns></returns>
    private string GetCDNURL(string source, string attribute, out string sep)
    {
        // The first '>' marks the end of the tag text; if there is none, op equals prev, the loop
        // is skipped and the result is blank. The body returns on its first pass.
        sep = "";
        int start = source.IndexOf(">");
        int op = start;
        int prev = -1;
        while (op != prev)
        {
            prev = op;
            int start0 = source.IndexOf(" " + attribute);
            if (start0 == -1)
            {
                return "";
            }

            // An attribute found only after the first '>' gives a blank result.
            if (op < start0)
            {
                return "";
            }

            // Skip the space, the name and '=' to land on the first value character.
            start0 = start0 + attribute.Length + 2;
            int end = source.IndexOf(">", start0);
            if (end == -1)
            {
                return "";
            }

            // The value ends at the first space before '>', or just before '>', so a value
            // containing a space is cut there.
            int end2 = source.IndexOf(" ", start0);
            if (end2 > 0 && end2 < end)
            {
                end = end2 - 1;
            }
            else
            {
                end = end - 1;
            }

            // An opening quote is stored as sep and skipped; a closing quote is dropped
            // separately, so missing or mismatched quotes still give a bare value.
            if (source[start0] == '\'' || source[start0] == '\"')
            {
                sep = source[start0].ToString();
                start0++;
            }

            if (source[end] == '\'')
            {
                end--;
            }
            else if (source[end] == '\"')
            {
                end--;
            }

            // Trace for  src="/images/x.png">: start0 lands on the quote at 5 and moves to 6; end
            // goes from '>' at 20 to 19, then past the quote to 18, giving /images/x.png. A
            // one-character value such as / leaves end equal to start0 and yields blank.
            if (end > start0)
            {
                return source.Substring(start0, end - start0 + 1).Trim();
            }
            else
            {
                return "";
            }
        }

        return "";
    }

    #region Public Methods

    /// <summary>
    /// Update
    /// </summary>
    /// <param name="oldhtml">HTML</param>
    /// <returns></returns>
    public async Task<string> UpdateAsync(string oldhtml)
    {
        // Blank or whitespace-only input returns an empty string, not the input.
        if (string.IsNullOrWhiteSpace(oldhtml))
        {
            return "";
        }
        _curHtml = oldhtml;

        var isUpdated = false;
        var startTime = DateTime.Now;
        StringBuilder sb = new StringBuilder();
        if (_showDebugInfo)
        {
            var url = $"{_httpContext.Request.Scheme}://{_httpContext.Request.Host.ToString()}/";
            sb.AppendLine(string.Format("<<CDN Connector URL:{0}{1}|Size:{2}>>", url, _requestPath, oldhtml.Length));
        }

        try
        {
            // Set before the work so any exception below turns it false and the original page is
            // returned.
            isUpdated = true;
            var storeContext = EngineContext.Current.Resolve<IStoreContext>();
            var curStore = await storeContext.GetCurrentStoreAsync();
            // Picture passes run in the order Background, BackgroundImage, Src, and only when
            // enabled with a base set; pass order fixes entry order and so replacement order.
            if (_cdnSettings.EnableCDNPicture && !string.IsNullOrWhiteSpace(_cdnSettings.CDNPictureUrl))
            {
                HandleCDN(curStore, CDNInfo.Background);
                HandleCDN(curStore, CDNInfo.BackgroundImage);
                HandleCDN(curStore, CDNInfo.Src);
            }

            if (_cdnSettings.EnableCDNJS && !string.IsNullOrWhiteSpace(_cdnSettings.CDNJSUrl))
            {
                HandleCDN(curStore, CDNInfo.JS);
            }

            if (_cdnSettings.EnableCDNCSS && !string.IsNullOrWhiteSpace(_cdnSettings.CDNCSSUrl))
            {
                HandleCDN(curStore, CDNInfo.CSS);
            }

            // Entries apply in recording order; each Replace swaps every identical occurrence in
            // the page, and a fragment already altered by an earlier entry is no longer found, so
            // its entry changes nothing.
            if (_indexList.Any())
            {
                var sbResult = new StringBuilder(_curHtml, _curHtml.Length * 2);
                for (int j = 0; j < _indexList.Count; j++)
                {
                    sbResult = sbResult.Replace(_indexList[j].SourceText, _indexList[j].NewText);
                }

                _curHtml = sbResult.ToString();
            }
        }
        catch (Exception ex)
        {
            // The error is logged with the request path, and the unmodified page is returned
            // below.
            await _logger.ErrorAsync(string.Format("HandleCDN[can't access {0}", _requestPath), ex);
            if (_showDebugInfo)
            {
                sb.AppendLine(string.Format("Error happened:{0}", ex.Message));
            }

            isUpdated = false;
        }

        // Debug summary of request, entry count and elapsed time, written only through the debug
        // logger.
        if (_showDebugInfo)
        {
            TimeSpan ts = DateTime.Now - startTime;
            sb.AppendLine($"CDN Count:{_indexList.Count()}");
            sb.AppendLine(string.Format("Time:{0}ms|Is_Updated:{1}", ts.ToString(), isUpdated));
            await LogAsync(sb.ToString());
        }

        if (isUpdated)
        {
            return _curHtml;
        }
        else
        {
            return oldhtml;
        }
    }

    #endregion
}
