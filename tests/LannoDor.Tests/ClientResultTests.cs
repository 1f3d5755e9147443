/*
 * Checks how the service clients turn HTTP answers into results without a network: a handler
 * answers every request with one fixed status and JSON body and records the last URI it was asked
 * for. One test turns an error body into a failed result, one turns a good body into the entity,
 * and one checks the path and query of a folder sync.
 */
using System.Net;
using System.Text;
using LannoDor.Client;
using Xunit;

namespace LannoDor.Tests
{
	/// <summary>
	/// The Client part's service clients against a fixed HTTP answer: what a failed and a good answer
	/// become, and what a row-version sync asks for.
	/// </summary>
	public class ClientResultTests
	{
		private sealed class FixedAnswerHandler : HttpMessageHandler
		{
			private readonly HttpStatusCode _status;
			private readonly string _body;

			public FixedAnswerHandler(HttpStatusCode status, string body)
			{
				_status = status;
				_body = body;
			}

			/// <summary>
			/// Set on each send, so after one call it holds that call's URI for the path and query
			/// checks.
			/// </summary>
			public Uri LastRequestUri { get; private set; }

			protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
			{
				LastRequestUri = request.RequestUri;
				return Task.FromResult(new HttpResponseMessage(_status)
				{
					Content = new StringContent(_body, Encoding.UTF8, "application/json")
				});
			}
		}

		/// <summary>
		/// The base address only builds the request URIs; the handler answers before any connection
		/// is made.
		/// </summary>
		private static HttpClient ClientFor(HttpMessageHandler handler) =>
			new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:5080/") };

		[Fact]
		public async Task AnErrorAnswerIsAFailedResultWithItsStatus()
		{
			var handler = new FixedAnswerHandler(HttpStatusCode.Forbidden, "{\"message\":\"no_access\"}");

			var result = await new DocumentServiceClient(ClientFor(handler)).GetDocument(Guid.NewGuid());

			Assert.False(result.IsSuccessful);
			Assert.Equal(HttpStatusCode.Forbidden, result.StatusCode);
			// The error text is taken from the body's message field.
			Assert.Equal("no_access", result.ErrorMessage);
			Assert.Null(result.Payload);
		}

		[Fact]
		public async Task AGoodAnswerCarriesTheEntity()
		{
			var id = Guid.NewGuid();
			var handler = new FixedAnswerHandler(HttpStatusCode.OK, "{\"Id\":\"" + id + "\",\"Name\":\"A101\",\"PageCount\":3}");

			var result = await new DocumentServiceClient(ClientFor(handler)).GetDocument(id);

			Assert.True(result.IsSuccessful);
			Assert.Equal(id, result.Payload.Id);
			Assert.Equal("A101", result.Payload.Name);
			// A PageCount of 3 in the body makes the entity report more than one page.
			Assert.True(result.Payload.IsMultipage);
		}

		[Fact]
		public async Task TheSyncQueryCarriesTheRowVersionsGiven()
		{
			var handler = new FixedAnswerHandler(HttpStatusCode.OK, "{\"Data\":[],\"IsSyncCompleted\":true}");
			var projectId = Guid.NewGuid();

			var result = await new ProjectServiceClient(ClientFor(handler))
				.GetProjectFolders(projectId, new byte[] { 0, 0, 0, 0, 0, 0, 0x12, 0xAB }, null, new byte[] { 0, 0, 0, 0, 0, 0, 0x20, 0x01 });

			Assert.True(result.Payload.IsSyncCompleted);
			Assert.Equal($"/project/{projectId}/folders/sync", handler.LastRequestUri.AbsolutePath);
			// Each eight-byte row version becomes sixteen upper-case hex digits, so the last two
			// bytes 0x12 and 0xAB end the value in 12AB. The null third argument adds no parameter
			// to the query.
			Assert.Equal("?startRowVersion=00000000000012AB&endRowVersion=0000000000002001", handler.LastRequestUri.Query);
		}
	}
}
