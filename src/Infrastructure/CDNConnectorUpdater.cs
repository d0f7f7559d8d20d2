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
        _httpContext = context;
        _encoding = encoding;
        _cdnSettings = cdnSettings;
        _showDebugInfo = _cdnSettings.showDebugInfo;

        if (_cdnSettings.showDebugInfo)
        {
            _debugLogger = new DebugLogger(_showDebugInfo);
        }

        _requestPath = context.Request.Path.Value;
        _logger = EngineContext.Current.Resolve<ILogger>();
    }


    /// <summary>
    /// Log a message
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    private async Task LogAsync(string message)
    {
        if (_showDebugInfo && _debugLogger != null)
        {
            await _debugLogger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// Check cdn result
    /// </summary>
    /// <param name="cdn">CDN url</param>
    /// <param name="store">Store</param>
    /// <param name="cdnUrl">CDN URL</param>
    /// <param name="oldURL">Old URL</param>
    /// <param name="t">CDN Info type</param>
    /// <param name="index">index of the cdn text in the HTML</param>
    /// <returns>the cdn result</returns>
    private string CheckCDN(string cdn, Store store, string cdnUrl, string oldURL, CDNInfo t, int index)
    {
        if (t == CDNInfo.Background)
        {
            //replace storeurl
            var reqUrl = _httpContext.Request.Scheme + "://" + _httpContext.Request.Host.ToString() + "/";

            cdn = cdn.Replace("url=" + reqUrl, "url=" + _cdnSettings.CDNPictureUrl);
            cdn = cdn.Replace("src=" + reqUrl, "src=" + _cdnSettings.CDNPictureUrl);
            cdn = cdn.Replace("href=" + reqUrl, "href=" + _cdnSettings.CDNPictureUrl);
            cdn = cdn.Replace("from=" + reqUrl, "from=" + _cdnSettings.CDNPictureUrl);
            cdn = cdn.Replace("'" + reqUrl, "'" + _cdnSettings.CDNPictureUrl);
            return cdn;
        }

        string t0 = "";
        var srcOldURL = GetCDNURL(cdn, oldURL, out t0);
        if (string.IsNullOrWhiteSpace(srcOldURL))
        {
            return "";
        }
        oldURL = oldURL + "=" + t0;


        if (t == CDNInfo.JS)
        {
            if (!srcOldURL.EndsWith(".js", StringComparison.InvariantCultureIgnoreCase) && !srcOldURL.Contains("application/x-javascript", StringComparison.InvariantCultureIgnoreCase))
            {
                return "";
            }
        }
        else if (t == CDNInfo.CSS)
        {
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
            if (t == CDNInfo.BackgroundImage)
            {
                if (!srcOldURL.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase)) return "";
            }
            else if (t == CDNInfo.Src)
            {
                //script and iframe sources are no pictures
                var tag = _curHtml.AsSpan(_curHtml.LastIndexOf('<', index) + 1);
                if (tag.StartsWith("script", StringComparison.InvariantCultureIgnoreCase) || tag.StartsWith("iframe", StringComparison.InvariantCultureIgnoreCase)) return "";
            }
        }

        var isDone = false;

        if (t == CDNInfo.Src)
        {
            if (oldURL != "=" + t0 && cdn.Contains("/" + t0))
            {
                var cdn0 = CheckCDN(cdn, store, cdnUrl, "", t, index);
                if (!string.IsNullOrWhiteSpace(cdn0))
                {
                    cdn = cdn0;
                    isDone = true;
                }
            }
        }

        var cdn1 = "https://" + _httpContext.Request.Host.ToString() + "/";

        if (srcOldURL.StartsWith(cdn1, StringComparison.InvariantCultureIgnoreCase))
        {
            return cdn.Replace(oldURL + cdn1, oldURL + cdnUrl);
        }

        cdn1 = "http://" + _httpContext.Request.Host.ToString() + "/";

        if (srcOldURL.StartsWith(cdn1, StringComparison.InvariantCultureIgnoreCase))
        {
            return cdn.Replace(oldURL + cdn1, oldURL + cdnUrl);
        }

        if (!string.IsNullOrWhiteSpace(store.Url) && srcOldURL.StartsWith(store.Url, StringComparison.InvariantCultureIgnoreCase))
        {
            return cdn.Replace(oldURL + store.Url, oldURL + cdnUrl);
        }
        else
        {
            var w1 = "www.";
            if (srcOldURL.StartsWith(w1, StringComparison.InvariantCultureIgnoreCase))
            {
                cdn1 = "www." + _httpContext.Request.Host.ToString() + "/";
                if (srcOldURL.StartsWith(cdn1, StringComparison.InvariantCultureIgnoreCase))
                {
                    return cdn.Replace(oldURL + cdn1, oldURL + cdnUrl);
                }

                if (cdn1.StartsWith("w", StringComparison.InvariantCultureIgnoreCase))
                {
                    cdn1 = cdn1.Replace("w", "www.");
                    if (srcOldURL.StartsWith(cdn1, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return cdn.Replace(oldURL + cdn1, oldURL + cdnUrl);
                    }
                }

                if (isDone)
                {
                    return cdn;
                }
                else
                {
                    return "";
                }
            }
            else if (!srcOldURL.StartsWith("//", StringComparison.InvariantCultureIgnoreCase))
            {
                if (srcOldURL.StartsWith("/", StringComparison.InvariantCultureIgnoreCase))
                {
                    return cdn.Replace(oldURL + "/", oldURL + cdnUrl);
                }

                cdn1 = "/";
                if (srcOldURL.StartsWith(cdn1, StringComparison.InvariantCultureIgnoreCase))
                {
                    return cdn.Replace(oldURL + cdn1, oldURL + cdnUrl);
                }
            }
        }

        if (isDone)
        {
            return cdn;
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
    /// <param name="t">CDN info type</param>
    private void HandleCDN(Store store, CDNInfo t)
    {
        var cdnUrl = "";
        var oldURL = "";
        var srcAttribute = "";
        switch (t)
        {
            case CDNInfo.Src:
                cdnUrl = _cdnSettings.CDNPictureUrl;
                srcAttribute = "src";
                oldURL = srcAttribute;
                break;
            case CDNInfo.Background:
                cdnUrl = _cdnSettings.CDNPictureUrl;
                srcAttribute = "background";
                oldURL = srcAttribute;
                break;
            case CDNInfo.BackgroundImage:
                cdnUrl = _cdnSettings.CDNPictureUrl;
                srcAttribute = "background-image";
                oldURL = srcAttribute;
                break;
            case CDNInfo.JS:
                cdnUrl = _cdnSettings.CDNJSUrl;
                srcAttribute = "src";
                oldURL = srcAttribute;
                break;
            case CDNInfo.CSS:
                cdnUrl = _cdnSettings.CDNCSSUrl;
                srcAttribute = "href";
                oldURL = srcAttribute;
                break;
        }

        var startIndex = 0;
        var nextIndex = 0;
        var hasNext = _curHtml.Contains(" " + srcAttribute);
        while (hasNext)
        {
            var sourceText = GetNextHTMLCDN(srcAttribute, ref startIndex, ref nextIndex);
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                break;
            }

            //check CDN
            var newCDNText = CheckCDN(sourceText, store, cdnUrl, oldURL, t, startIndex);
            if (!string.IsNullOrWhiteSpace(newCDNText))
            {
                //Record into index list
                _indexList.Add(new UpdaterState() { Index = startIndex, SourceText = sourceText, NewText = newCDNText });
            }

            startIndex = nextIndex;
            hasNext = _curHtml.IndexOf(" " + srcAttribute, nextIndex) > 0;
        }
    }

    /// <summary>
    /// Get next CDN source HTML
    /// </summary>
    /// <param name="cdnType">CDN type</param>
    /// <param name="start">start index</param>
    /// <param name="end">end index</param>
    /// <returns></returns>
    private string GetNextHTMLCDN(string cdnType, ref int start, ref int end)
    {
        var moveNext = cdnType.Length + 3;
        var start0 = _curHtml.IndexOf(" " + cdnType, start);
        start = start0;
        var prevStart = start;
        var prevEnd = -1;
        while (prevStart != prevEnd)
        {
            prevEnd = start;

            //end with "
            end = _curHtml.IndexOf(">", start + moveNext);
            var movenext2 = 1;
            if (end == -1)
            {
                //end with '
                end = _curHtml.IndexOf("'", start + cdnType.Length + 2);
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

            return _curHtml.Substring(start, end - start + movenext2);
        }

        return "";
    }

    /// <summary>
    /// Get CDN URL
    /// </summary>
    /// <param name="source">Source</param>
    /// <param name="cdnType">CDN type</param>
    /// <param name="sep">separator</param>
    /// <returns></returns>
    private string GetCDNURL(string source, string cdnType, out string sep)
    {
        sep = "";
        int start = source.IndexOf(">");
        int op = start;
        int prev = -1;
        while (op != prev)
        {
            prev = op;
            int start0 = source.IndexOf(" " + cdnType + "");
            if (start0 == -1)
            {
                return "";
            }

            if (op < start0)
            {
                return "";
            }

            start0 = start0 + cdnType.Length + 2;
            int end = source.IndexOf(">", start0);
            if (end == -1)
            {
                return "";
            }

            int end2 = source.IndexOf(" ", start0);
            if (end2 > 0 && end2 < end)
            {
                end = end2 - 1;
            }
            else
            {
                end = end - 1;
            }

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
        if (string.IsNullOrWhiteSpace(oldhtml))
        {
            return "";
        }
        _curHtml = oldhtml;

        var is_Updated = false;
        var st = DateTime.Now;
        StringBuilder sb = new StringBuilder();
        if (_showDebugInfo)
        {
            var url = $"{_httpContext.Request.Scheme}://{_httpContext.Request.Host.ToString()}/";
            sb.AppendLine(string.Format("<<CDN Connector URL:{0}{1}|Size:{2}>>", url, _requestPath, oldhtml.Length));
        }

        try
        {
            is_Updated = true;
            var _storeContext = EngineContext.Current.Resolve<IStoreContext>();
            var curStore = await _storeContext.GetCurrentStoreAsync();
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
            await _logger.ErrorAsync(string.Format("HandleCDN[can't access {0}", _requestPath), ex);
            if (_showDebugInfo)
            {
                sb.AppendLine(string.Format("Error happened:{0}", ex.Message));
            }

            is_Updated = false;
        }

        if (_showDebugInfo)
        {
            TimeSpan ts = DateTime.Now - st;
            sb.AppendLine($"CDN Count:{_indexList.Count()}");
            sb.AppendLine(string.Format("Time:{0}ms|Is_Updated:{1}", ts.ToString(), is_Updated));
            await LogAsync(sb.ToString());
        }

        if (is_Updated)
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
