/*
 * Sends HTTP requests through RestSharp and saves the bytes from a URL to disk. Request builds a
 * new client for each call from the URL, proxy and user agent. It then adds headers, a body only
 * for POST with parameters, and any files, and runs the request synchronously. DownloadFile
 * creates the target directory and waits up to a timeout for the data. It picks a file name from
 * the argument, the Content-Disposition header or the URL path, shortens that name to the path
 * cap, and writes the file. Failures of its guarded steps come back as false plus a message.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace RQLib
{
    public static class REST
    {
        /// <summary>
        /// The URL serves both as the client's base address and as the request resource;
        /// contentType only matters for POST.
        /// </summary>
        public static RestResponse Request(string url, Method method = Method.Get, Dictionary<string, object> parameters = null, string contentType = "application/x-www-form-urlencoded",
            Dictionary<string, string> headers = null, Dictionary<string, string> files = null, Dictionary<string, byte[]> bytes = null, WebProxy webProxy = null, string userAgent = null, CookieContainer cookieContainer = null)
        {
            RestClientOptions options = new RestClientOptions(url);
            // With no proxy given, a new empty WebProxy is assigned instead of leaving the option
            // unset.
            options.Proxy = webProxy ?? new WebProxy();

            if (!string.IsNullOrEmpty(userAgent))
            {
                options.UserAgent = userAgent;
            }

            using RestClient client = new RestClient(options);
            RestRequest request = new RestRequest(url, method);

            if (cookieContainer != null) request.CookieContainer = cookieContainer;

            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.AddHeader(header.Key, header.Value);
                }
            }

            // For GET and other methods, parameters are ignored entirely; they are not turned into
            // a query string.
            if (method == Method.Post && parameters != null)
            {
                // The form-data value is never sent as a header; it only switches the request to
                // multipart form data.
                if (contentType == CONTENT_TYPES.FORM_DATA)
                {
                    request.AlwaysMultipartFormData = true;
                }
                else
                {
                    request.AddHeader("Content-Type", contentType);
                }

                if (contentType == CONTENT_TYPES.APPLICATION_JSON)
                {
                    // Keys are ignored for JSON: each value's ToString() is added as a JSON body,
                    // and a null value throws.
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        request.AddStringBody(parameter.Value.ToString(), DataFormat.Json);
                    }
                }
                else
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        // Every other content type sends the pairs as GetOrPost parameters, which
                        // go as form fields on a POST.
                        request.AddParameter(parameter.Key, parameter.Value, ParameterType.GetOrPost);
                    }
                }
            }
                        
            if (files != null)
            {
                foreach (KeyValuePair<string, string> file in files)
                {
                    // The key is the form field name and the value is a path on disk; files are
                    // attached whatever the method.
                    request.AddFile(file.Key, file.Value);
                }
            }

            if (bytes != null)
            {
                foreach (KeyValuePair<string, byte[]> file in bytes)
                {
                    // The key serves as both the form field name and the uploaded file name.
                    request.AddFile(file.Key, file.Value, file.Key);
                }
            }

            return client.Execute(request);
        }

        /// <summary>
        /// outputFile is both input and output: a non-empty value is used as given, while null or
        /// empty is replaced by the chosen name; timeout is in milliseconds as given to Task.Wait.
        /// </summary>
        public static bool DownloadFile(ref string outputFile, string url, string downloadDir, int timeout, out string message)
        {
            try
            {
                // An existing directory is not an error here, so this only fails for invalid or
                // inaccessible paths.
                Directory.CreateDirectory(downloadDir);
            }
            catch (Exception error)
            {
                message = error.Message;
                return false;
            }

            using WebClient client = new WebClient();
            var ret = client.DownloadDataTaskAsync(new Uri(url));

            try {
                // Wait throws if the download faulted, sending network errors to the catch below;
                // false means the timeout passed first.
                if (!ret.Wait(timeout))
                {
                    client.CancelAsync();
                    message = "Dowload file timeout";
                    return false;
                }
            }
            catch (Exception error)
            {
                try
                {
                    client.CancelAsync();
                }
                catch { }

                message = error.Message;
                return false;
            }

            try
            {
                ret.Dispose();
            }
            catch { }

            // The task has completed successfully by this point, so Result returns the bytes
            // without blocking.
            var fileData = ret.Result;

            if (string.IsNullOrEmpty(outputFile))
            {
                // Response headers belong to the same client, so they are only readable after the
                // completed download.
                string header = client.ResponseHeaders["content-disposition"];
                if (string.IsNullOrEmpty(header))
                {
                    // Uses the last URL path segment, e.g. /files/report.pdf gives report.pdf; a
                    // name without a dot, like /download, is rejected.
                    outputFile = Path.GetFileName(new Uri(url).AbsolutePath);
                    if (string.IsNullOrEmpty(outputFile) || !outputFile.Contains("."))
                    {
                        message = "Unknown content type";
                        return false;
                    }
                }
                else
                {
                    // Takes what follows the first "filename=" up to the next ";", with quotes
                    // removed; if the header has no "filename=", IndexOf gives -1 and the cut
                    // starts at index 8 of the header.
                    outputFile = FileNameFromHeader(header.Substring(header.IndexOf("filename=") + 9).Split(';')[0].Trim().Replace("\"", ""));
                    if (string.IsNullOrEmpty(outputFile) || !outputFile.Contains("."))
                    {
                        message = "Unknown content type (" + header + ")";
                        return false;
                    }
                }

                string outputPath = Path.Combine(downloadDir, outputFile);

                if (outputPath.Length > CONST.MAX_PATH_LENGTH)
                {
                    // Example: a 300-character path is 45 over the 255 cap, so 45 characters are
                    // cut from the base name while the extension is kept; if the excess exceeds
                    // the base name, only the extension remains.
                    int tooMuchLetters = outputPath.Length - CONST.MAX_PATH_LENGTH;
                    string baseName = Path.GetFileNameWithoutExtension(outputFile);
                    outputFile = baseName.Substring(0, Math.Max(0, baseName.Length - tooMuchLetters)) + Path.GetExtension(outputFile);
                }
            }

            try
            {
                // A caller-supplied name skips the name and length checks; an existing file is
                // overwritten.
                File.WriteAllBytes(Path.Combine(downloadDir, outputFile), fileData);
            }
            catch (Exception error)
            {
                message = error.Message;
                return false;
            }       

            message = "";
            return true;
        }

        /// <summary>
        /// Keeps only the text after the last slash or backslash, so "dir/a.txt" gives "a.txt"; a
        /// name still containing an invalid file-name character becomes "", which the caller
        /// rejects.
        /// </summary>
        private static string FileNameFromHeader(string value)
        {
            string name = value.Substring(value.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? "" : name;
        }
    }
}
