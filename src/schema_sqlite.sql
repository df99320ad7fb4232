-- Creates the gradebook's SQLite database on first start (DatabaseManager.InitializeDatabase).
-- Tables and columns are those the services read and write. Children of an offering, an
-- enrollment, an assessment or a question go with ON DELETE CASCADE, since foreign keys are on.

CREATE TABLE courses (
    course_code TEXT PRIMARY KEY,
    course_name TEXT NOT NULL
);

CREATE TABLE course_offerings (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    owner_user_id INTEGER NOT NULL,
    course_code TEXT NOT NULL REFERENCES courses(course_code),
    course_group INTEGER NOT NULL,
    semester TEXT NOT NULL,
    academic_year TEXT NOT NULL,
    total_classes INTEGER NOT NULL DEFAULT 14,
    attendance_weight REAL NOT NULL DEFAULT 0,
    is_missed_mode INTEGER NOT NULL DEFAULT 0,
    max_missed INTEGER NOT NULL DEFAULT 0,
    min_attendance REAL NOT NULL DEFAULT 0
);

CREATE TABLE students (
    student_number TEXT PRIMARY KEY,
    full_name TEXT NOT NULL,
    department TEXT
);

CREATE TABLE enrollments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    offering_id INTEGER NOT NULL REFERENCES course_offerings(id) ON DELETE CASCADE,
    student_number TEXT NOT NULL REFERENCES students(student_number),
    letter_grade TEXT,
    is_manual_grade INTEGER NOT NULL DEFAULT 0,
    UNIQUE (offering_id, student_number)
);

CREATE TABLE attendance (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    offering_id INTEGER NOT NULL REFERENCES course_offerings(id) ON DELETE CASCADE,
    enrollment_id INTEGER NOT NULL REFERENCES enrollments(id) ON DELETE CASCADE,
    attended_classes INTEGER,
    UNIQUE (offering_id, enrollment_id)
);

-- NUMERIC weights read back through GetDecimal as 40 rather than 40.0.
CREATE TABLE assessments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    offering_id INTEGER NOT NULL REFERENCES course_offerings(id) ON DELETE CASCADE,
    assessment_name TEXT NOT NULL,
    assessment_weight NUMERIC NOT NULL,
    scoring_type TEXT NOT NULL,
    sort_order INTEGER NOT NULL,
    UNIQUE (offering_id, assessment_name)
);

CREATE TABLE assessment_scores (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    assessment_id INTEGER NOT NULL REFERENCES assessments(id) ON DELETE CASCADE,
    enrollment_id INTEGER NOT NULL REFERENCES enrollments(id) ON DELETE CASCADE,
    score REAL,
    UNIQUE (assessment_id, enrollment_id)
);

CREATE TABLE assessment_questions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    assessment_id INTEGER NOT NULL REFERENCES assessments(id) ON DELETE CASCADE,
    question_number INTEGER NOT NULL,
    question_weight NUMERIC NOT NULL
);

CREATE TABLE assessment_question_scores (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    assessment_question_id INTEGER NOT NULL REFERENCES assessment_questions(id) ON DELETE CASCADE,
    enrollment_id INTEGER NOT NULL REFERENCES enrollments(id) ON DELETE CASCADE,
    score REAL,
    UNIQUE (assessment_question_id, enrollment_id)
);

CREATE TABLE course_learning_outcomes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    offering_id INTEGER NOT NULL REFERENCES course_offerings(id) ON DELETE CASCADE,
    clo_number INTEGER NOT NULL,
    outcome_text TEXT NOT NULL,
    UNIQUE (offering_id, clo_number)
);

CREATE TABLE assessment_question_clo (
    assessment_question_id INTEGER NOT NULL REFERENCES assessment_questions(id) ON DELETE CASCADE,
    clo_id INTEGER NOT NULL REFERENCES course_learning_outcomes(id) ON DELETE CASCADE,
    PRIMARY KEY (assessment_question_id, clo_id)
);

CREATE TABLE assessment_clo (
    assessment_id INTEGER NOT NULL REFERENCES assessments(id) ON DELETE CASCADE,
    clo_id INTEGER NOT NULL REFERENCES course_learning_outcomes(id) ON DELETE CASCADE,
    PRIMARY KEY (assessment_id, clo_id)
);

CREATE TABLE grade_curve_settings (
    offering_id INTEGER PRIMARY KEY REFERENCES course_offerings(id) ON DELETE CASCADE,
    n1 REAL NOT NULL,
    n2 REAL NOT NULL,
    offset INTEGER NOT NULL,
    distribution_end_grade TEXT NOT NULL,
    grade_offsets TEXT NOT NULL
);

CREATE TABLE letter_grades (
    letter_grade TEXT PRIMARY KEY,
    minimum_score INTEGER NOT NULL,
    maximum_score INTEGER NOT NULL,
    coefficient REAL NOT NULL
);

INSERT INTO letter_grades (letter_grade, minimum_score, maximum_score, coefficient) VALUES
    ('A', 90, 100, 4.0),
    ('A-', 85, 89, 3.7),
    ('B+', 80, 84, 3.3),
    ('B', 75, 79, 3.0),
    ('B-', 70, 74, 2.7),
    ('C+', 65, 69, 2.3),
    ('C', 60, 64, 2.0),
    ('C-', 55, 59, 1.7),
    ('D+', 50, 54, 1.3),
    ('D', 45, 49, 1.0),
    ('F', 0, 44, 0.0);
