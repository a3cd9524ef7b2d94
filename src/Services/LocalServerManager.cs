/*
 * Runs an in-process ASP.NET Core server on a free loopback port that serves the extracted course
 * files and acts as a minimal xAPI endpoint. StartAsync builds the pipeline in this order: a
 * header middleware that answers preflight requests, CORS, static files from the given folder,
 * then the xAPI routes. Statement bodies sent by POST or PUT are handed out unparsed through
 * OnXapiStatementReceived. StopAsync shuts the server down and clears it so that StartAsync can
 * run again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace SCORMandXapiTester.Services
{
    public class LocalServerManager
    {
        private WebApplication? _app;
        /// <summary>
        /// Updated with the chosen port each time StartAsync gets past its running check.
        /// </summary>
        public string BaseUrl { get; private set; } = "http://localhost:5000";

        public event EventHandler<string>? OnXapiStatementReceived;

        /// <summary>
        /// Binding to port 0 makes the OS assign an unused port. Its number is read back and the
        /// port released so the web server can bind it.
        /// </summary>
        private static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async Task StartAsync(string staticFilesPath)
        {
            // A second call while the server runs does nothing, even if it passes a different
            // folder.
            if (_app != null) return;

            int port = GetFreePort();
            BaseUrl = $"http://localhost:{port}";

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = new[] { $"--urls=http://localhost:{port}" } 
            });

            // Clear default logging
            builder.Logging.ClearProviders();

            // Add CORS
            builder.Services.AddCors(options =>
            {
                options.AddDefaultPolicy(policy =>
                {
                    policy.AllowAnyOrigin()
                          .AllowAnyHeader()
                          .AllowAnyMethod();
                });
            });

            // The app is kept only once it has started, so a failed start can be tried again.
            var app = builder.Build();

            // Global CORS and xAPI Headers Middleware
            app.Use(async (context, next) =>
            {
                // These headers go on every response, including static files and errors from later
                // stages, because this middleware is registered before all the others.
                context.Response.Headers["Access-Control-Allow-Origin"] = "*";
                context.Response.Headers["Access-Control-Allow-Headers"] = "*";
                context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
                context.Response.Headers["X-Experience-API-Version"] = "1.0.3";

                // Preflight requests are answered here with 200 and never reach CORS, static files
                // or the endpoints.
                if (context.Request.Method == "OPTIONS")
                {
                    context.Response.StatusCode = 200;
                    return;
                }

                await next();
            });

            app.UseCors();

            // Ensure the static files directory exists
            if (!Directory.Exists(staticFilesPath))
                Directory.CreateDirectory(staticFilesPath);

            // An empty RequestPath serves the folder at the site root, so an index.html inside it
            // is available at BaseUrl/index.html.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(staticFilesPath),
                RequestPath = ""
            });

            // xAPI Endpoints
            app.MapPost("/xapi/statements", async (HttpContext context) =>
            {
                using var reader = new StreamReader(context.Request.Body);
                var body = await reader.ReadToEndAsync();
                // The event is raised synchronously inside the request, so the response is sent
                // only after every handler returns. The body is passed as raw text, whether it
                // holds one statement or an array.
                OnXapiStatementReceived?.Invoke(this, body);
                // The reply is a one-element JSON array holding a freshly generated id, not an id
                // taken from the statement.
                return Results.Ok(new[] { Guid.NewGuid().ToString() });
            });

            app.MapPut("/xapi/statements", async (HttpContext context) =>
            {
                using var reader = new StreamReader(context.Request.Body);
                var body = await reader.ReadToEndAsync();
                OnXapiStatementReceived?.Invoke(this, body);
                return Results.NoContent();
            });

            // Reports xAPI version 1.0.3, matching the header set on every response.
            app.MapGet("/xapi/about", () => Results.Ok(new { version = new[] { "1.0.3" } }));

            await app.StartAsync();
            _app = app;
        }

        public async Task StopAsync()
        {
            if (_app != null)
            {
                // The server is stopped before it is disposed. The field is cleared afterwards so
                // a later StartAsync builds a new server on a new port.
                await _app.StopAsync();
                await _app.DisposeAsync();
                _app = null;
            }
        }
    }
}
