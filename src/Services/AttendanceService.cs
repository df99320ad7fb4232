/*
 * Loads and saves attended-class counts for each student enrolled in an offering, and reads the
 * offering's total number of classes. Reading lists every enrollment, with a null count where none
 * is stored. Saving upserts one row per enrollment in a single transaction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

using GradeManagerWpf.Database;
using GradeManagerWpf.Models;

namespace GradeManagerWpf.Services;

public class AttendanceService
{
    /// <summary>
    /// The LEFT JOIN matches attendance on both offering and enrollment. Students with no
    /// attendance row still appear, with AttendedClasses null, and rows are sorted by full name.
    /// </summary>
    public List<AttendanceEntryRow>
        GetAttendanceEntries(
            long offeringId)
    {
        List<AttendanceEntryRow> rows
            = new List<AttendanceEntryRow>();

        using SqliteConnection connection =
            DatabaseManager.GetConnection();

        using SqliteCommand command =
            connection.CreateCommand();

        command.CommandText =
@"SELECT
    e.id,
    s.student_number,
    s.full_name,
    a.attended_classes
FROM enrollments e
INNER JOIN students s
    ON s.student_number = e.student_number
LEFT JOIN attendance a
    ON a.offering_id = e.offering_id
    AND a.enrollment_id = e.id
WHERE e.offering_id = $offeringId
ORDER BY s.full_name;";

        command.Parameters.AddWithValue(
            "$offeringId",
            offeringId);

        using SqliteDataReader reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            rows.Add(
                new AttendanceEntryRow
                {
                    EnrollmentId =
                        reader.GetInt64(0),

                    StudentNumber =
                        reader.GetString(1),

                    FullName =
                        reader.GetString(2),

                    AttendedClasses =
                        reader.IsDBNull(3)
                            ? null
                            : reader.GetInt32(3)
                });
        }

        return rows;
    }

    /// <summary>
    /// Every row in the list is written, and a conflict on offering and enrollment replaces the
    /// stored count. A null count stores NULL and keeps the row. The parameters are made once and
    /// reassigned per row.
    /// </summary>
    public void SaveAttendanceEntries(
        long offeringId,
        List<AttendanceEntryRow> rows)
    {
        using SqliteConnection connection =
            DatabaseManager.GetConnection();

        using SqliteTransaction transaction =
            connection.BeginTransaction();

        using SqliteCommand command =
            connection.CreateCommand();

        command.Transaction = transaction;

        command.CommandText =
@"INSERT INTO attendance
    (offering_id, enrollment_id, attended_classes)
VALUES
    ($offeringId, $enrollmentId, $attendedClasses)
ON CONFLICT(offering_id, enrollment_id)
DO UPDATE SET
    attended_classes = excluded.attended_classes;";

        SqliteParameter pOffering =
            command.Parameters.Add(
                "$offeringId",
                SqliteType.Integer);

        SqliteParameter pEnroll =
            command.Parameters.Add(
                "$enrollmentId",
                SqliteType.Integer);

        SqliteParameter pAttended =
            command.Parameters.Add(
                "$attendedClasses",
                SqliteType.Integer);

        foreach (AttendanceEntryRow row in rows)
        {
            pOffering.Value = offeringId;
            pEnroll.Value = row.EnrollmentId;

            pAttended.Value =
                row.AttendedClasses.HasValue
                    ? row.AttendedClasses.Value
                    : DBNull.Value;

            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// If no offering has this id, ExecuteScalar returns null and Convert.ToInt32 turns that into
    /// 0, so a missing offering reads as zero classes. A stored NULL total makes Convert.ToInt32
    /// throw InvalidCastException instead.
    /// </summary>
    public int GetTotalClasses(
        long offeringId)
    {
        using SqliteConnection connection =
            DatabaseManager.GetConnection();

        using SqliteCommand command =
            connection.CreateCommand();

        command.CommandText =
@"SELECT total_classes
FROM course_offerings
WHERE id = $offeringId;";

        command.Parameters.AddWithValue(
            "$offeringId",
            offeringId);

        return Convert.ToInt32(
            command.ExecuteScalar());
    }
}
