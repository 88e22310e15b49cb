namespace Atlas.Http
{
   /// <summary>
   /// Handler for one HTTP request; it answers through ctx.Response.
   /// </summary>
   public delegate void HttpRequestCallback(SimpleHttpContext ctx);
}
