/*
 * Stands in for the university portal behind the Welnevik browser, serving only what the Get
 * Courses script of WelnevikBrowserWindow calls. "/" is a plain page for the browser to show, so
 * the script's relative URLs come to this origin. /api/ogretimyiliders answers every
 * course-offering record in portal.json; the script picks the latest term itself, and paging and
 * sorting parameters are ignored. /api/ogrenciders answers the roster that portal.json keeps under
 * the given OgretimYiliDersId, or 404 when it keeps none. A plain stand-in: no sign-in.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();

var portal = JsonNode.Parse(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "portal.json")))!;

app.MapGet("/", () => Results.Content(
    "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Portal stand-in</title></head>" +
    "<body><p>This is the university portal's stand-in. Press Get Courses.</p></body></html>",
    "text/html; charset=utf-8"));

app.MapGet("/api/ogretimyiliders", () =>
    Results.Json(new { success = true, data = portal["offerings"] }));

app.MapGet("/api/ogrenciders", ([FromQuery(Name = "OgretimYiliDersId")] long offeringId) =>
{
    var roster = portal["rosters"]![offeringId.ToString()];

    return roster is null
        ? Results.Json(
            new { success = false, message = "No roster for this offering." },
            statusCode: StatusCodes.Status404NotFound)
        : Results.Json(new { success = true, data = roster });
});

app.Run();
