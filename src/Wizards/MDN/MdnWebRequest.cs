/*
 * Wraps HttpWebRequest in a request that can be polled: Send runs the blocking exchange on a
 * background thread and returns a WaitForRequestDone whose keepWaiting stays true until the
 * request finishes. The body, status code, error text and headers are written by that thread and
 * are meant to be read once isDone is true. An HTTP failure that comes with a response still fills
 * in the code and body, while a failure without one sets isNetworkError.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using MTGALauncher;

namespace Wizards.MDN
{
	public class MdnWebRequest : IDisposable
	{
		private const int AbortTimeoutMs = 100;	// wait for no more than 100ms for the request to abort

		HttpWebRequest			_request;
		Dictionary<string, string> _responseHeaders;
		byte[]					_body = null;

		public MdnWebRequest(string url)
		{
			_request = WebRequest.Create(url) as HttpWebRequest;
			_request.Method = "GET";
		}

		public MdnWebRequest(string url, string method)
		{
			_request = WebRequest.Create(url) as HttpWebRequest;
			_request.Method = method;
		}

		public string	method { get { return _request.Method; } set { _request.Method = value; } }
		public string	error { get; private set; }
		public string	url { get { return _request.RequestUri.OriginalString; } }

		public void SetBody(string body)
		{
			byte[] encodedBody = System.Text.Encoding.UTF8.GetBytes(body);
			SetBody(encodedBody);
		}

		public void SetBody(byte[] body)
		{
			_body = body;
		}

		public string	responseText { get; private set; }
		public long		responseCode { get; private set; }

		public bool		isDone { get; private set; }
		public bool		isNetworkError { get; private set; }
		/// <summary>
		/// Any code of 400 or more counts as an HTTP error; before a response arrives the code is
		/// 0.
		/// </summary>
		public bool		isHttpError { get { return 400 <= responseCode; } }

		/// <summary>
		/// Exposed in seconds while HttpWebRequest holds milliseconds: setting 30 stores 30000.
		/// </summary>
		public int		timeout { get { return _request.Timeout / 1000; } set { _request.Timeout = value * 1000; } }

		/// <summary>
		/// Created as GET by the constructor, then switched to DELETE.
		/// </summary>
		public static MdnWebRequest Delete(string uri)
		{
			MdnWebRequest webRequest = new MdnWebRequest(uri);
			webRequest.method = "DELETE";
			return webRequest;
		}

		public static MdnWebRequest Get(string uri)
		{
			MdnWebRequest webRequest = new MdnWebRequest(uri);
			webRequest.method = "GET";
			return webRequest;
		}

        public static MdnWebRequest Post(string uri, string postData)
        {
            MdnWebRequest webRequest = new MdnWebRequest(uri);
            webRequest.method = "POST";
            return webRequest;
        }

        /// <summary>
        /// After asking HttpWebRequest to abort, spins for at most AbortTimeoutMs until the
        /// background send marks itself done, then returns either way.
        /// </summary>
        public void Abort()
		{
			_request.Abort();

			// HttpWebRequest.Abort() does not instantly return, so we need to wait for the abort to succeed
            DateTime startTime = DateTime.Now;
			while (!isDone && (DateTime.Now - startTime).TotalMilliseconds < AbortTimeoutMs)
			{
				// busy wait
			}
		}

		public void Dispose()
		{
		}

		public string GetRequestHeader(string name)
		{
			return _request.Headers.Get(name);
		}

		/// <summary>
		/// Returns null when the header is absent or no response headers have been read yet;
		/// lookups use the dictionary's default case-sensitive comparison on the names as received.
		/// </summary>
		public string GetResponseHeader(string name)
		{
			string result = "";
			if (_responseHeaders != null && _responseHeaders.TryGetValue(name, out result))
			{
				return result;
			}
			return null;
		}

		public Dictionary<string, string> GetResponseHeaders()
		{
			return _responseHeaders;
		}

		/// <summary>
		/// Content-Type, in any letter case, goes through the ContentType property because
		/// HttpWebRequest does not accept it through Headers.Add.
		/// </summary>
		public void SetRequestHeader(string name, string value)
		{
			if ("content-type" == name.ToLower())
			{
				_request.ContentType = value;
			}
			else
			{
				_request.Headers.Add(name, value);
			}
		}

		public WaitForRequestDone Send()
		{
			Thread thread = new Thread(new ThreadStart(SendInternal));
			thread.IsBackground = true;
			thread.Start();

			return new WaitForRequestDone(this);
		}

		public void SendInternal()
		{
			StreamReader reader = null;
			HttpWebResponse response = null;
			try
			{
				// A body is sent only when SetBody was called, so it has to be set before Send.
				if (_body != null)
				{
					using (Stream dataStream = _request.GetRequestStream())
					{
						dataStream.Write(_body, 0, _body.Length);
					}
				}
				
				response = _request.GetResponse() as HttpWebResponse;
				Stream receiveStream = response.GetResponseStream();
				reader = new StreamReader(receiveStream);
				responseText = reader.ReadToEnd();
				responseCode = (int)response.StatusCode;

				// interpret headers
				WebHeaderCollection responseHeaders = response.Headers;
				int headerCount = responseHeaders.Count;
				_responseHeaders = new Dictionary<string, string>(headerCount);
				// Flattens each header to one string, joining repeated values with commas, so two
				// values a and b become a,b.
				for (int i = 0; i < headerCount; i++)
				{
					StringBuilder valueBuilder = new StringBuilder();
					string[] values = responseHeaders.GetValues(i);
					if (values.Length > 0)
					{
						valueBuilder.Append(values[0]);
						for (int i2 = 1; i2 < values.Length; ++i2)
						{
							valueBuilder.Append(",");
							valueBuilder.Append(values[i2]);
						}
					}
					_responseHeaders.Add(responseHeaders.GetKey(i), valueBuilder.ToString());
				}
			}
			catch (WebException ex)
			{
				// A WebException with a response is an HTTP error status: its code, description
				// and body are kept.
				HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					responseCode = (int)errorResponse.StatusCode;
					error = errorResponse.StatusDescription;

					try
					{
						Stream receiveStream = errorResponse.GetResponseStream();
						reader = new StreamReader(receiveStream);
						responseText = reader.ReadToEnd();
						mtgaGlobal.Output("WebException:"+ responseText);
					}
					catch
					{
						// ignore
					}
				}
				else
				{
					// Without a response the code is the numeric WebExceptionStatus and the
					// request is flagged as a network error; any other exception uses -1.
					responseCode = (int)ex.Status;
					error = ex.Message;
					isNetworkError = true;
                    mtgaGlobal.Output("Network Error 1:" + error);
                }
            }
			catch (Exception ex)
			{
				responseCode = -1;
				error = ex.Message;
				isNetworkError = true;
                mtgaGlobal.Output("Network Error! " + ex.Message);
            }
			finally
			{
				if (reader != null)
					reader.Close();
				if (response != null)
					response.Close();
				// Set last, in finally, so waiters see done only after every result field is
				// written, whatever the outcome.
				isDone = true;
			}
		}
	}

	/// <summary>
	/// Poll object for Send: keepWaiting is the negation of the request's isDone.
	/// </summary>
	public class WaitForRequestDone
	{
		private MdnWebRequest	_req = null;

		public WaitForRequestDone(MdnWebRequest req)
		{
			_req = req;
		}

		public bool keepWaiting
		{
			get { return !_req.isDone; }
		}

		public bool isDone
		{
			get { return _req.isDone; }
		}
	}
}
