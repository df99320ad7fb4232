/*
 * Reads course sections from the course_offerings table joined to courses, and turns each row into
 * an OfferingItem that carries the course name beside its code. Every method opens its own
 * connection from DatabaseManager. The using declarations dispose the reader, command and
 * connection in reverse order when the method returns, so calls share no state. The same select
 * list serves three lookups: by owner, by id, and over every section. A separate query lists the
 * distinct academic years.
 */
using Microsoft.Data.Sqlite;
using GradeManagerWpf.Database;
using GradeManagerWpf.Models;

namespace GradeManagerWpf.Services;

public class OfferingService
{
    /// <summary>
    /// Load offerings from database and combine with course
    /// to show a readable name
    /// </summary>
    public List<OfferingItem> GetOfferings(long ownerUserId)
    {
        using var conn = DatabaseManager.GetConnection();
        using var cmd = conn.CreateCommand();

        // The INNER JOIN drops any offering whose course_code has no row in courses, so such
        // sections never appear. academic_year is compared as text, so DESC puts the lexically
        // largest year string first, and ties fall back to semester, course code and group.
        cmd.CommandText = @"SELECT
    o.id,

    o.course_code,
    c.course_name,
    o.course_group,

    o.semester,
    o.academic_year

FROM course_offerings o

INNER JOIN courses c
    ON c.course_code = o.course_code

WHERE o.owner_user_id = @ownerUserId

ORDER BY
    o.academic_year DESC,
    o.semester,
    o.course_code,
    o.course_group;";

        cmd.Parameters.AddWithValue("@ownerUserId", ownerUserId);

        using var reader = cmd.ExecuteReader();

        var offerings = new List<OfferingItem>();

        while (reader.Read())
        {
            // Columns are read by position, so these ordinals must follow the order of the SELECT
            // list above.
            offerings.Add(
                new OfferingItem
                {
                    Id = reader.GetInt64(0),

                    CourseCode = reader.GetString(1),

                    CourseName = reader.GetString(2),

                    CourseGroup = reader.GetInt32(3),

                    Semester = reader.GetString(4),

                    AcademicYear = reader.GetString(5)
                }
            );
        }

        return offerings;
    }

    /// <summary>
    /// Returns each distinct academic_year across all offerings, largest string first, with no
    /// owner filter. An empty table yields an empty list.
    /// </summary>
    public List<string> GetAcademicYears()
    {
        using var conn = DatabaseManager.GetConnection();
        using var cmd = conn.CreateCommand();

        cmd.CommandText = @"SELECT DISTINCT academic_year
FROM course_offerings
ORDER BY academic_year DESC;";

        using var reader = cmd.ExecuteReader();

        var years = new List<string>();

        while (reader.Read())
        {
            years.Add(reader.GetString(0));
        }

        return years;
    }

    /// <summary>
    /// Returns null when no offering has this id, and also when its course_code has no matching
    /// courses row, because the INNER JOIN removes that row.
    /// </summary>
    public OfferingItem? GetOffering(long offeringId)
    {
        using var conn = DatabaseManager.GetConnection();
        using var cmd = conn.CreateCommand();

        cmd.CommandText = @"SELECT
    o.id,

    o.course_code,
    c.course_name,
    o.course_group,

    o.semester,
    o.academic_year

FROM course_offerings o

INNER JOIN courses c
    ON c.course_code = o.course_code

WHERE o.id = @offeringId;";

        cmd.Parameters.AddWithValue(
            "@offeringId",
            offeringId
        );

        using var reader = cmd.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return new OfferingItem
        {
            Id = reader.GetInt64(0),

            CourseCode = reader.GetString(1),

            CourseName = reader.GetString(2),

            CourseGroup = reader.GetInt32(3),

            Semester = reader.GetString(4),

            AcademicYear = reader.GetString(5)
        };
    }

    
    /// <summary>
    /// Uses the same projection and ordering as GetOfferings but has no owner filter, so it returns
    /// every section in the database.
    /// </summary>
    public List<OfferingItem> GetAllOfferings()
    {
        using var conn = DatabaseManager.GetConnection();
        using var cmd = conn.CreateCommand();

        cmd.CommandText = @"SELECT
    o.id,

    o.course_code,
    c.course_name,
    o.course_group,

    o.semester,
    o.academic_year

FROM course_offerings o

INNER JOIN courses c
    ON c.course_code = o.course_code

ORDER BY
    o.academic_year DESC,
    o.semester,
    o.course_code,
    o.course_group;";

        using var reader = cmd.ExecuteReader();

        var offerings = new List<OfferingItem>();

        while (reader.Read())
        {
            offerings.Add(
                new OfferingItem
                {
                    Id = reader.GetInt64(0),

                    CourseCode = reader.GetString(1),

                    CourseName = reader.GetString(2),

                    CourseGroup = reader.GetInt32(3),

                    Semester = reader.GetString(4),

                    AcademicYear = reader.GetString(5)
                }
            );
        }

        return offerings;
    }
}
