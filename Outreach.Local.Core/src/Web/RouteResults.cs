using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Storage;

namespace Outreach.Local.Core.Web;

/// <summary>The answers RaceWebServer's routes give, written on ASP.NET Core 2.3's HTTP response.</summary>
internal static class Results
{
    /// <summary>Text with its content type.</summary>
    public static RequestDelegate Content(string text, string contentType) => context =>
    {
        context.Response.ContentType = contentType;
        return context.Response.WriteAsync(text);
    };

    /// <summary>A value as JSON, with camel-case names.</summary>
    public static RequestDelegate Json(object value) => Content(JsonSerializer.Serialize(value, AppJson.Default), "application/json; charset=utf-8");

    /// <summary>Bytes as a download with a file name.</summary>
    public static RequestDelegate File(byte[] bytes, string contentType, string fileName) => context =>
    {
        var disposition = new ContentDispositionHeaderValue("attachment");
        disposition.SetHttpFileName(fileName);
        context.Response.Headers[HeaderNames.ContentDisposition] = disposition.ToString();
        context.Response.ContentType = contentType;
        return context.Response.Body.WriteAsync(bytes, 0, bytes.Length);
    };
}

/// <summary>GET routes whose handlers return their answer; a query value that does not parse answers 400.</summary>
internal static class RouteMaps
{
    /// <summary>Maps a route that needs nothing from the request.</summary>
    public static void MapGet(this IRouteBuilder routes, string path, Func<RequestDelegate> handler) =>
        routes.MapGet(path, context => handler()(context));

    /// <summary>Maps a route that reads the store and the query.</summary>
    public static void MapGet(this IRouteBuilder routes, string path, Func<SqliteReadStore, IQueryCollection, RequestDelegate> handler) =>
        routes.MapGet(path, context =>
        {
            RequestDelegate answer;
            try { answer = handler(context.RequestServices.GetRequiredService<SqliteReadStore>(), context.Request.Query); }
            catch (Exception e) when (e is FormatException or OverflowException) { answer = c => { c.Response.StatusCode = 400; return Task.CompletedTask; }; }
            return answer(context);
        });
}
