/*
 * Brings one ZENVEZO course section and its roster into the local database for the user given by
 * ownerUserId. An offering is keyed by the upper-cased course code, a numeric group parsed from
 * the section, the normalized semester and the academic year. All three public methods derive that
 * key the same way. CheckExistingOffering and GetDroppedStudents are read-only probes a caller can
 * run first to choose ImportOffering's flags. ImportOffering then does every write in one
 * transaction and rolls back everything on any error.
 */
using GradeManagerWpf.Database;
using GradeManagerWpf.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GradeManagerWpf.Services
{
    /// Imports a ZENVEZO course and its student roster.
    ///
    /// Student Numbers, full names, and departments are stored in the global student directory.
    /// Students are then linked to that specific course/offering through the enrollments table.
    public static class WelnevikImporter
    {
        /// <summary>
        /// Maps English or Turkish term names, ignoring case and surrounding spaces, to the stored
        /// form, e.g. " Güz " gives "Fall". Any other text throws ArgumentException, so a bad term
        /// stops every public method before the database is touched.
        /// </summary>
        private static string NormalizeSemester(string value)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "spring":
                case "bahar":
                    return "Spring";

                case "fall":
                case "güz":
                    return "Fall";

                case "summer":
                case "yaz":
                    return "Summer";

                default:
                    throw new ArgumentException(
                        "Unrecognized semester: " + value);
            }
        }

        /// <summary>
        /// A null or empty section means group 1. Otherwise the whole string must parse as an
        /// integer: " 2 " gives 2, while "2A" or a whitespace-only section throws.
        /// </summary>
        private static int GetCourseGroup(string section)
        {
            if (string.IsNullOrEmpty(section))
            {
                return 1;
            }

            if (int.TryParse(section, out int group))
            {
                return group;
            }

            throw new ArgumentException("Invalid course section: " + section);
        }

        /// <summary>
        /// Returns (false, false) when no offering matches the key. Returns (true, hasRecords) when
        /// this user owns it. Throws when another user owns it, so the caller gets an exception
        /// rather than a tuple.
        /// </summary>
        public static (bool Exists, bool HasRecords) CheckExistingOffering(
            WelnevikCourseItem course,
            string academicYear,
            string semester,
            long ownerUserId)
        {
            // Normalized exactly as ImportOffering stores it, or the lookup would miss rows
            // created by an import.
            string courseCode =
                (course.CourseCode ?? "").Trim().ToUpperInvariant();

            int group = GetCourseGroup(course.Section);
            semester = NormalizeSemester(semester);

            using var connection = DatabaseManager.GetConnection();
            using var command = connection.CreateCommand();

            // The owner is not filtered here, so an offering held by someone else is found and
            // reported. Only assessments or attendance count as records; an offering with only
            // enrollments reports false.
            command.CommandText =
                @"SELECT
                    co.id,
                    co.owner_user_id,
                    EXISTS (
                        SELECT 1
                        FROM assessments a
                        WHERE a.offering_id = co.id
                    )
                    OR EXISTS (
                        SELECT 1
                        FROM attendance at
                        WHERE at.offering_id = co.id
                    )
                FROM course_offerings co
                WHERE co.course_code = @courseCode
                AND co.course_group = @courseGroup
                AND co.semester = @semester
                AND co.academic_year = @academicYear;";

            command.Parameters.AddWithValue("@courseCode", courseCode);
            command.Parameters.AddWithValue("@courseGroup", group);
            command.Parameters.AddWithValue("@semester", semester);
            command.Parameters.AddWithValue("@academicYear", academicYear);

            using var reader = command.ExecuteReader();

            // Only the first matching row is read.
            if (!reader.Read())
            {
                return (false, false);
            }

            long existingOwnerUserId = reader.GetInt64(1);

            if (existingOwnerUserId != ownerUserId)
            {
                throw new InvalidOperationException(
                    $"{courseCode} (Group {group}) already belongs to another user.");
            }

            // SQLite returns the EXISTS ... OR EXISTS expression as the integer 1 or 0.
            bool hasRecords = reader.GetInt32(2) == 1;

            return (true, hasRecords);
        }

        /// Returns students currently enrolled for this course/offering who are
        /// absent from ZENVEZO's latest roster response.
        public static List<(string StudentNumber, string FullName)> GetDroppedStudents(
            WelnevikCourseItem course,
            string academicYear,
            string semester,
            long ownerUserId)
        {
            // Same key derivation as ImportOffering, so the query targets the offering an import
            // would update.
            string courseCode =
                (course.CourseCode ?? "").Trim().ToUpperInvariant();

            int group = GetCourseGroup(course.Section);
            semester = NormalizeSemester(semester);

            // Roster numbers are trimmed to match how ImportOffering stores them, and a null
            // number becomes an empty string. Membership is an exact, case-sensitive string match.
            HashSet<string> welnevikStudentNumbers = course.Students
                .Select(s => (s.StudentNumber ?? "").Trim())
                .ToHashSet();

            List<(string StudentNumber, string FullName)> droppedStudents = new();

            using var connection = DatabaseManager.GetConnection();
            using var command = connection.CreateCommand();

            // Unlike CheckExistingOffering, the owner is filtered in SQL. An offering owned by
            // someone else therefore yields an empty list instead of an error.
            command.CommandText =
                @"SELECT
                    s.student_number,
                    s.full_name
                FROM course_offerings co
                INNER JOIN enrollments e
                    ON e.offering_id = co.id
                INNER JOIN students s
                    ON s.student_number = e.student_number
                WHERE co.course_code = @courseCode
                AND co.course_group = @courseGroup
                AND co.semester = @semester
                AND co.academic_year = @academicYear
                AND co.owner_user_id = @ownerUserId
                ORDER BY s.full_name;";

            command.Parameters.AddWithValue("@courseCode", courseCode);
            command.Parameters.AddWithValue("@courseGroup", group);
            command.Parameters.AddWithValue("@semester", semester);
            command.Parameters.AddWithValue("@academicYear", academicYear);
            command.Parameters.AddWithValue("@ownerUserId", ownerUserId);

            using var reader = command.ExecuteReader();

            // Nothing is deleted here; the list is only reported, ordered by full name. An empty
            // ZENVEZO roster lists every enrolled student as dropped.
            while (reader.Read())
            {
                string studentNumber = reader.GetString(0);

                if (!welnevikStudentNumbers.Contains(studentNumber))
                {
                    droppedStudents.Add((studentNumber, reader.GetString(1)));
                }
            }

            return droppedStudents;
        }

        /// <summary>
        /// startFromScratch takes precedence: when it is true, removeDroppedStudents is ignored
        /// because every enrollment is cleared anyway.
        /// </summary>
        public static WelnevikImportResult ImportOffering(
            WelnevikCourseItem course,
            string academicYear,
            string semester,
            long ownerUserId,
            bool startFromScratch = false,
            bool removeDroppedStudents = false)
        {
            if (ownerUserId <= 0)
            {
                throw new ArgumentException(
                    "User information is unavailable.");
            }

            // Aborts before any database work when ZENVEZO reported a roster error. A failed fetch
            // therefore never reaches the drop-removal step, where an empty roster would remove
            // every enrolled student.
            if (!string.IsNullOrEmpty(course.StudentError))
            {
                throw new InvalidOperationException(
                    "Could not retrieve students for " +
                    course.CourseCode + ": " + course.StudentError);
            }

            string courseCode =
                (course.CourseCode ?? "").Trim().ToUpperInvariant();

            string courseName =
                (course.CourseName ?? "").Trim();

            // Parsing the section or semester can throw ArgumentException here, still before a
            // connection is opened.
            int group = GetCourseGroup(course.Section);
            semester = NormalizeSemester(semester);

            // Checked after trimming, so whitespace-only values are rejected too.
            if (string.IsNullOrWhiteSpace(courseCode) ||
                string.IsNullOrWhiteSpace(courseName))
            {
                throw new ArgumentException(
                    "Course code or course name is missing.");
            }

            using var connection = DatabaseManager.GetConnection();
            // While this transaction is open, Microsoft.Data.Sqlite rejects any command on the
            // connection whose Transaction property is not set. That is why every command below
            // assigns it.
            using (var transaction = connection.BeginTransaction())
            {
                // These count rows actually written. INSERT OR IGNORE returns 0 for a row that
                // already exists, so repeat imports report only newcomers.
                int studentsInserted = 0;
                int enrollmentsInserted = 0;

                try
                {
                    /* Insert or update the course (shared across all offerings). */
                    using (var courseCommand = connection.CreateCommand())
                    {
                        courseCommand.Transaction = transaction;

                        // The course row is shared by every offering with this code. Its name is
                        // overwritten with ZENVEZO's current name on each import.
                        courseCommand.CommandText =
                            @"INSERT INTO courses (course_code, course_name)
                            VALUES (@courseCode, @courseName)
                            ON CONFLICT(course_code)
                            DO UPDATE SET course_name = excluded.course_name;";

                        courseCommand.Parameters.AddWithValue(
                            "@courseCode",
                            courseCode);

                        courseCommand.Parameters.AddWithValue(
                            "@courseName",
                            courseName);

                        courseCommand.ExecuteNonQuery();
                    }

                    /* Check for an existing offering. */
                    long offeringId;

                    using (var checkCommand = connection.CreateCommand())
                    {
                        checkCommand.Transaction = transaction;

                        // The owner is read rather than filtered so that another user's offering
                        // is detected. Throwing here also rolls back the course upsert above.
                        checkCommand.CommandText =
                            @"SELECT id, owner_user_id
                            FROM course_offerings
                            WHERE course_code = @courseCode
                              AND course_group = @courseGroup
                              AND semester = @semester
                              AND academic_year = @academicYear;";

                        checkCommand.Parameters.AddWithValue(
                            "@courseCode", courseCode);

                        checkCommand.Parameters.AddWithValue(
                            "@courseGroup", group);

                        checkCommand.Parameters.AddWithValue(
                            "@semester", semester);

                        checkCommand.Parameters.AddWithValue(
                            "@academicYear", academicYear);

                        using (var reader = checkCommand.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                offeringId = reader.GetInt64(0);
                                long existingOwner = reader.GetInt64(1);

                                if (existingOwner != ownerUserId)
                                {
                                    throw new InvalidOperationException(
                                        $"{courseCode} (Group {group}) already belongs to another user.");
                                }
                            }
                            else
                            {
                                // 0 marks that no offering exists yet.
                                offeringId = 0;
                            }
                        }
                    }

                    /* Create the offering if it does not exist. */
                    if (offeringId == 0)
                    {
                        using var offeringCommand = connection.CreateCommand();
                        offeringCommand.Transaction = transaction;

                        // Both statements run in one command. The INSERT returns no rows, so
                        // ExecuteScalar yields the new row id from the SELECT as a long.
                        offeringCommand.CommandText =
                            @"INSERT INTO course_offerings (
                                owner_user_id,
                                course_code,
                                course_group,
                                semester,
                                academic_year
                            )
                            VALUES (
                                @ownerUserId,
                                @courseCode,
                                @courseGroup,
                                @semester,
                                @academicYear
                            );

                            SELECT last_insert_rowid();";

                        offeringCommand.Parameters.AddWithValue(
                            "@ownerUserId", ownerUserId);

                        offeringCommand.Parameters.AddWithValue(
                            "@courseCode", courseCode);

                        offeringCommand.Parameters.AddWithValue(
                            "@courseGroup", group);

                        offeringCommand.Parameters.AddWithValue(
                            "@semester", semester);

                        offeringCommand.Parameters.AddWithValue(
                            "@academicYear", academicYear);

                        offeringId =
                            (long)offeringCommand.ExecuteScalar()!;
                    }

                    /* Clear all offering-specific content if requested. */
                    if (startFromScratch)
                    {
                        // Clears attendance, enrollments, assessments, learning outcomes and curve
                        // settings for this offering only. The offering row, the course and the
                        // shared student directory stay, and the roster loop below re-enrolls
                        // everyone.
                        using var clearCommand =
                            connection.CreateCommand();

                        clearCommand.Transaction = transaction;

                        clearCommand.CommandText =
                            @"DELETE FROM attendance
                            WHERE offering_id = @offeringId;

                            DELETE FROM enrollments
                            WHERE offering_id = @offeringId;

                            DELETE FROM assessments
                            WHERE offering_id = @offeringId;

                            DELETE FROM course_learning_outcomes
                            WHERE offering_id = @offeringId;

                            DELETE FROM grade_curve_settings
                            WHERE offering_id = @offeringId;";

                        clearCommand.Parameters.AddWithValue(
                            "@offeringId",
                            offeringId);

                        clearCommand.ExecuteNonQuery();
                    }
                    else if (removeDroppedStudents)
                    {
                        // Same roster set as GetDroppedStudents, but matched by offering id inside
                        // the transaction.
                        HashSet<string> welnevikStudentNumbers = course.Students
                            .Select(s => (s.StudentNumber ?? "").Trim())
                            .ToHashSet();

                        using var enrolledCommand =
                            connection.CreateCommand();

                        enrolledCommand.Transaction = transaction;

                        enrolledCommand.CommandText =
                            @"SELECT student_number
                            FROM enrollments
                            WHERE offering_id = @offeringId;";

                        enrolledCommand.Parameters.AddWithValue(
                            "@offeringId",
                            offeringId);

                        // Numbers are collected first and deleted after the reader is disposed, so
                        // no DELETE runs while the reader is still open on this connection.
                        List<string> studentsToRemove = new();

                        using (var reader = enrolledCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string studentNumber =
                                    reader.GetString(0);

                                if (!welnevikStudentNumbers.Contains(
                                        studentNumber))
                                {
                                    studentsToRemove.Add(
                                        studentNumber);
                                }
                            }
                        }

                        // Only the enrollment link is removed. The student stays in the directory,
                        // and the schema's cascade removes their attendance and scores with it.
                        foreach (string studentNumber in studentsToRemove)
                        {
                            using var removeCommand =
                                connection.CreateCommand();

                            removeCommand.Transaction = transaction;

                            removeCommand.CommandText =
                                @"DELETE FROM enrollments
                                WHERE offering_id = @offeringId
                                AND student_number = @studentNumber;";

                            removeCommand.Parameters.AddWithValue(
                                "@offeringId",
                                offeringId);

                            removeCommand.Parameters.AddWithValue(
                                "@studentNumber",
                                studentNumber);

                            removeCommand.ExecuteNonQuery();
                        }
                    }

                    /* Insert students and enrollments. */
                    foreach (WelnevikStudentItem student in course.Students)
                    {
                        // Names are stored upper-cased with invariant rules, so a lowercase "i"
                        // becomes "I", not the dotted capital İ.
                        string studentNumber =
                            (student.StudentNumber ?? "").Trim();

                        string fullName =
                            (student.StudentName ?? "")
                            .Trim()
                            .ToUpperInvariant();

                        // A blank or whitespace-only department is stored as NULL rather than an
                        // empty string.
                        string? department = student.Department;

                        if (department != null)
                        {
                            department = department.Trim();

                            if (department.Length == 0)
                            {
                                department = null;
                            }
                        }

                        // The student number must be exactly nine characters, each a Unicode
                        // decimal digit as char.IsDigit defines it. One bad student throws, and
                        // the rollback undoes the whole import, including any deletions above.
                        if (studentNumber.Length != 9 ||
                            !studentNumber.All(char.IsDigit))
                        {
                            throw new InvalidOperationException(
                                "Invalid student number: " +
                                studentNumber);
                        }

                        if (string.IsNullOrWhiteSpace(fullName))
                        {
                            throw new InvalidOperationException(
                                "Missing student name for " +
                                studentNumber + ".");
                        }

                        using (var studentCommand =
                               connection.CreateCommand())
                        {
                            studentCommand.Transaction = transaction;

                            // An existing student keeps their stored name and department. Imports
                            // add new directory entries but never update existing ones.
                            studentCommand.CommandText =
                                @"INSERT OR IGNORE INTO students (
                                    student_number,
                                    full_name,
                                    department
                                )
                                VALUES (
                                    @studentNumber,
                                    @fullName,
                                    @department
                                );";

                            studentCommand.Parameters.AddWithValue(
                                "@studentNumber",
                                studentNumber);

                            studentCommand.Parameters.AddWithValue(
                                "@fullName",
                                fullName);

                            studentCommand.Parameters.AddWithValue(
                                "@department",
                                department ?? (object)DBNull.Value);

                            studentsInserted +=
                                studentCommand.ExecuteNonQuery();
                        }

                        using (var enrollmentCommand =
                               connection.CreateCommand())
                        {
                            enrollmentCommand.Transaction = transaction;

                            // A student already enrolled, or listed twice in the roster, is
                            // ignored and not counted.
                            enrollmentCommand.CommandText =
                                @"INSERT OR IGNORE INTO enrollments (
                                    offering_id,
                                    student_number
                                )
                                VALUES (
                                    @offeringId,
                                    @studentNumber
                                );";

                            enrollmentCommand.Parameters.AddWithValue(
                                "@offeringId",
                                offeringId);

                            enrollmentCommand.Parameters.AddWithValue(
                                "@studentNumber",
                                studentNumber);

                            enrollmentsInserted +=
                                enrollmentCommand.ExecuteNonQuery();
                        }
                    }

                    // Commits only after every student passed validation and was written, so an
                    // import is all or nothing.
                    transaction.Commit();

                    return new WelnevikImportResult
                    {
                        OfferingId = offeringId,
                        StudentsAdded = studentsInserted,
                        EnrollmentsAdded = enrollmentsInserted
                    };
                }
                catch
                {
                    // Every partial write is undone, and the original exception is rethrown to the
                    // caller.
                    transaction.Rollback();
                    throw;
                }
            }
        }
    }
}
