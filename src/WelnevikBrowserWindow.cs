/*
 * Imports the newest term's course offerings from the academic portal into the local grade store.
 * Window_Loaded hosts the portal in a WebView2 control. The Get Courses button injects a script
 * that calls the portal's JSON endpoints from inside the page and posts one JSON message back.
 * CoreWebView2_WebMessageReceived turns that message into WelnevikCourseItem objects and lets the user
 * pick courses. For each chosen course it asks, when needed, whether to start from scratch and
 * whether to remove dropped students, then calls WelnevikImporter. Answers marked "apply to remaining"
 * last only for the rest of that import run.
 */
#nullable disable
using GradeManagerWpf.Services;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;

namespace GradeManagerWpf
{
    public partial class WelnevikBrowserWindow : Window
    {
        /// <summary>
        /// Id of the user the imported data belongs to, passed unchanged to every WelnevikImporter
        /// call.
        /// </summary>
        private readonly long _ownerUserId;

        public WelnevikBrowserWindow(long ownerUserId)
        {
            _ownerUserId = ownerUserId;
            InitializeComponent();
        }

        /// <summary>
        /// Creates the WebView2 environment, attaches the message handler, then opens the portal.
        /// CoreWebView2 is null until EnsureCoreWebView2Async finishes, so the Get Courses script
        /// can only run after this handler has completed.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A fixed user data folder under the user's profile keeps the browser profile,
            // including cookies, between runs, so a portal session can outlive the window.
            string userDataFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "GARMELIO_WELNEVIK_Browser"
            );

            var environment =
                await CoreWebView2Environment.CreateAsync(
                    null,
                    userDataFolder
                );

            await WelnevikBrowser.EnsureCoreWebView2Async(environment);

            // The handler must be attached before the Get Courses script runs, because a posted
            // web message is the script's only way to return data.
            WelnevikBrowser.CoreWebView2.WebMessageReceived +=
                CoreWebView2_WebMessageReceived;

            WelnevikBrowser.CoreWebView2.Navigate(
                Environment.GetEnvironmentVariable("WELNEVIK_PORTAL_URL")
                ?? "https://academics.university.example/"
            );
        }

        /// <summary>
        /// Injects the retrieval script into whatever page the browser is showing. The script's
        /// fetch calls use relative URLs with same-origin credentials, so they go to the current
        /// origin and carry its cookies. The results arrive later through
        /// CoreWebView2_WebMessageReceived.
        /// </summary>
        private async void GetCourses_Click(object sender, RoutedEventArgs e)
        {
            // The script fetches all offerings, then picks the latest term by comparing
            // OgretimYili and then OgretimDonemi with JavaScript's >, keeping only that term's
            // offerings. For example, records (2023,2), (2024,1) and (2024,2) give (2024,2). It
            // then fetches each offering's students one at a time. A failed student request only
            // marks that course with student_error, an empty list and a count of 0. An earlier
            // failure, such as a non-OK status or success false, posts a single {error} object
            // instead. Student names lose leading control characters and surrounding spaces.
            string script = @"(async () => {
    try {
        // 1. GET ALL COURSE OFFERINGS

        const courseParams = new URLSearchParams();

        courseParams.set('_dc', Date.now());
        courseParams.set('page', '1');
        courseParams.set('start', '0');
        courseParams.set('limit', '-1');

        courseParams.set(
            'group',
            JSON.stringify([{
                property: 'OgretimYiliDonemiAdi',
                direction: 'DESC'
            }])
        );

        courseParams.set('sort', 'OgretimYiliDonemiAdi');
        courseParams.set('dir', 'DESC');

        const courseResponse = await fetch(
            '/api/ogretimyiliders?' + courseParams.toString(),
            { credentials: 'same-origin' }
        );

        if (!courseResponse.ok) {
            throw new Error(
                'Course API HTTP ' + courseResponse.status
            );
        }

        const courseResult = await courseResponse.json();

        if (!courseResult.success ||
            !Array.isArray(courseResult.data)) {
            throw new Error('Invalid course API response');
        }

        const records = courseResult.data;

        if (records.length === 0) {
            throw new Error('No course offerings returned');
        }

        // 2. FIND LATEST ACADEMIC TERM

        const latest = records.reduce((a, b) => {
            if (b.OgretimYili > a.OgretimYili) {
                return b;
            }

            if (
                b.OgretimYili === a.OgretimYili &&
                b.OgretimDonemi > a.OgretimDonemi
            ) {
                return b;
            }

            return a;
        });

        const courses = records.filter(record =>
            record.OgretimYili === latest.OgretimYili &&
            record.OgretimDonemi === latest.OgretimDonemi
        );

        // 3. GET STUDENTS FOR EACH OFFERING

        for (let i = 0; i < courses.length; i++) {
            const course = courses[i];

            try {
                const studentParams = new URLSearchParams({
                    OgretimYiliDersId: String(course.Id),
                    limit: '-1',
                    page: '1',
                    start: '0'
                });

                const studentResponse = await fetch(
                    '/api/ogrenciders?' +
                    studentParams.toString(),
                    { credentials: 'same-origin' }
                );

                if (!studentResponse.ok) {
                    throw new Error(
                        'HTTP ' + studentResponse.status
                    );
                }

                const studentResult =
                    await studentResponse.json();

                if (!studentResult.success ||
                    !Array.isArray(studentResult.data)) {
                    throw new Error(
                        'Invalid student API response'
                    );
                }

                course.students = studentResult.data.map(
                    student => ({
                        student_id: student.Id,

                        student_number:
                            student.OgrenciNo || '',

                        student_name:
                            (student.OgrenciAdiSoyadi || '')
                            .replace(
                                /^[\u0000-\u001F\u007F]+/,
                                ''
                            )
                            .trim(),

                        entitlement:
                            student.Hakedis ?? null,

                        entitlement_description:
                            student.HakedisAciklama || '',

                        admission_category:
                            student.KontenjanTipiAciklama || '',

                        department:
                            student.OgrenciBolumAdi || null
                    })
                );

                course.student_count =
                    course.students.length;

                course.student_error = null;

            } catch (error) {
                course.students = [];
                course.student_count = 0;
                course.student_error = error.toString();
            }
        }

        // 4. RETURN RESULTS TO WPF

        window.chrome.webview.postMessage(JSON.stringify({
            academic_year: latest.OgretimYiliAdi,
            semester: latest.OgretimDonemiAdi,
            total_api_records: records.length,
            matching_offerings: courses.length,

            successful_offerings: courses.filter(
                c => c.student_error === null
            ).length,

            failed_offerings: courses.filter(
                c => c.student_error !== null
            ).length,

            total_students: courses.reduce(
                (sum, c) => sum + c.student_count,
                0
            ),

            courses: courses.map(c => ({
                course_code: (c.DersKodu || '').trim(),
                course_name: (c.DersAdi || '').trim(),
                offering_id: c.Id,
                section: c.Sube,
                lecturer: c.OgretimUyesiUnvaniAdiSoyadi,
                department: c.BolumAdi,
                faculty: c.FakulteAdi,
                students: c.students,
                student_count: c.student_count,
                student_error: c.student_error
            }))
        }));

    } catch (error) {
        window.chrome.webview.postMessage(JSON.stringify({
            error: error.toString()
        }));
    }
})();";

            // The script posts its own message on both success and failure, so the string this
            // call returns is not read.
            await WelnevikBrowser.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Handles the single JSON message the script posts. An {error} message is shown and ends
        /// the run. Otherwise the year, semester and courses are read, the user chooses courses,
        /// and each chosen course is imported in turn, with failures collected per course rather
        /// than stopping the loop.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(
            object sender,
            CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The script posts the output of JSON.stringify, so the message arrives as a string
            // that parses back into the object the script built.
            using var document =
                JsonDocument.Parse(
                    e.TryGetWebMessageAsString()
                );

            var root = document.RootElement;

            // An error property is what tells a failure from a result, since a result message
            // never contains one.
            if (root.TryGetProperty(
                    "error",
                    out var errorElement))
            {
                MessageBox.Show(
                    errorElement.GetString(),
                    "WELNEVIK Retrieval Error"
                );
                return;
            }

            // Year and semester come from the latest record's OgretimYiliAdi and OgretimDonemiAdi
            // and identify the term in every WelnevikImporter call below; a null becomes an empty
            // string.
            var academicYear =
                root.GetProperty("academic_year")
                    .GetString() ?? "";

            var semester =
                root.GetProperty("semester")
                    .GetString() ?? "";

            // Only the courses array is mapped. The totals the script sends, such as
            // total_students and failed_offerings, and each course's department and faculty have
            // no matching property and go unused.
            var courses =
                JsonSerializer.Deserialize<List<WelnevikCourseItem>>(
                    root.GetProperty("courses").GetRawText());

            if (courses == null || courses.Count == 0)
            {
                MessageBox.Show(
                    "No courses were retrieved."
                );
                return;
            }

            // The dialog edits IsSelected on these same objects; SelectedCourses holds the ones
            // still ticked when Import Selected is pressed.
            var selectionWindow =
                new WelnevikCourseSelectionWindow(
                    academicYear,
                    semester,
                    courses
                )
                {
                    Owner = this
                };

            // ShowDialog is true only after Import Selected with at least one course ticked;
            // closing the window any other way imports nothing.
            if (selectionWindow.ShowDialog() == true)
            {
                // Totals for the summary message. A course counts only when ImportOffering returns
                // without throwing.
                int importedCourses = 0;
                int importedStudents = 0;
                int importedEnrollments = 0;

                var errors = new List<string>();

                // Answers remembered for this run. Null means ask for each course; a value means a
                // dialog had "Apply to remaining" ticked, and later courses reuse that value
                // without asking.
                bool? globalStartFromScratch = null;
                bool? globalRemoveDropped = null;

                foreach (var course in
                    selectionWindow.SelectedCourses)
                {
                    try
                    {
                        // A course whose student list failed to load is rejected before any
                        // WelnevikImporter call and appears in the error list with the script's
                        // message.
                        if (!string.IsNullOrEmpty(
                                course.StudentError))
                        {
                            throw new InvalidOperationException(
                                "Could not retrieve students: " +
                                course.StudentError
                            );
                        }

                        var (exists, hasExistingData) =
                            WelnevikImporter.CheckExistingOffering(
                                course,
                                academicYear,
                                semester,
                                _ownerUserId
                            );

                        // With no remembered answer this defaults to keeping data. For a new
                        // offering, or one without data, it is true only if an earlier course
                        // stored true as the remembered answer.
                        bool startFromScratch =
                            globalStartFromScratch ?? false;

                        // The dialog appears only when there is data to lose and no remembered
                        // answer. Closing it without pressing Start From Scratch leaves
                        // StartFromScratch false, which keeps existing data. Example: three
                        // courses with data, and the first is answered "start from scratch" with
                        // the box ticked; the second and third then import with startFromScratch
                        // true and no dialog.
                        if (exists && hasExistingData && !globalStartFromScratch.HasValue)
                        {
                            var decisionWindow =
                                new WelnevikImportDecisionWindow(
                                    course.CourseCode +
                                    " - Group " +
                                    course.Section
                                )
                                {
                                    Owner = this
                                };

                            decisionWindow.ShowDialog();

                            startFromScratch =
                                decisionWindow.StartFromScratch;

                            if (decisionWindow.ApplyToRemaining)
                                globalStartFromScratch =
                                    startFromScratch;
                        }

                        // Dropped students matter only when existing data is kept; a new offering
                        // or a fresh start skips this check and passes false.
                        bool removeDropped = false;

                        if (exists && !startFromScratch)
                        {
                            var droppedStudents =
                                WelnevikImporter
                                    .GetDroppedStudents(
                                        course,
                                        academicYear,
                                        semester,
                                        _ownerUserId
                                    );

                            // The dialog and the remembered answer apply only when at least one
                            // dropped student is listed; a course with none leaves
                            // globalRemoveDropped untouched.
                            if (droppedStudents.Count > 0)
                            {
                                removeDropped =
                                    globalRemoveDropped ?? false;

                                if (!globalRemoveDropped.HasValue)
                                {
                                    var droppedWindow =
                                        new WelnevikDroppedStudentsWindow(
                                            droppedStudents
                                        )
                                        {
                                            Owner = this
                                        };

                                    // Closing without pressing Remove Students leaves
                                    // RemoveDroppedStudents false, so those students are kept.
                                    droppedWindow.ShowDialog();

                                    removeDropped =
                                        droppedWindow
                                            .RemoveDroppedStudents;

                                    if (droppedWindow.ApplyToRemaining)
                                        globalRemoveDropped =
                                            removeDropped;
                                }
                            }
                        }

                        // Both choices are passed as decided above. An exception here or earlier
                        // goes to the catch, and the counters stay unchanged for this course.
                        var result =
                            WelnevikImporter.ImportOffering(
                                course,
                                academicYear,
                                semester,
                                _ownerUserId,
                                startFromScratch,
                                removeDropped
                            );

                        importedCourses++;

                        importedStudents +=
                            result.StudentsAdded;

                        importedEnrollments +=
                            result.EnrollmentsAdded;
                    }
                    catch (Exception ex)
                    {
                        // Each entry is prefixed only with the course code, so two sections of one
                        // course produce entries with the same prefix.
                        errors.Add(
                            course.CourseCode +
                            ": " +
                            ex.Message
                        );
                    }
                }

                // Counts are joined with \n line breaks, and any errors are appended after a blank
                // line.
                string resultMessage =
                    $"Courses imported: {importedCourses}\n" +
                    $"New students: {importedStudents}\n" +
                    $"New enrollments: {importedEnrollments}";

                if (errors.Count > 0)
                {
                    resultMessage +=
                        "\n\nErrors:\n" +
                        string.Join(
                            "\n",
                            errors
                        );
                }

                // Runs after every import, even one where every course failed, and only when the
                // main window is a MainWindow. It reloads offerings, refreshes the grid for the
                // selected offering if there is one, and resets the right panel before the summary
                // appears.
                if (Application.Current.MainWindow
                    is MainWindow main)
                {
                    main.LoadOfferings();

                    if (main.SelectedOfferingId.HasValue)
                        main.RefreshCourseGrid(
                            main.SelectedOfferingId.Value
                        );

                    main.ResetRightPanel();
                }

                MessageBox.Show(
                    resultMessage,
                    "WELNEVIK Import Results"
                );
            }
        }
    }
}
