-- Stand-in for the survey engine's database of the study "demo": the stand-in admin.pl (apply_changes) makes
-- admin/demo.sqlite from this schema on the device when it is missing.
CREATE TABLE demo_info (study_path TEXT, capi_deviceid TEXT, close_survey INTEGER NOT NULL DEFAULT 0, close_survey_msg TEXT);
INSERT INTO demo_info DEFAULT VALUES;
CREATE TABLE demo_map (`table` INTEGER NOT NULL, field TEXT NOT NULL);
CREATE TABLE demo_data1 (sys_RespNum INTEGER PRIMARY KEY, sys_RespStatus INTEGER NOT NULL, sys_StartTimeStamp INTEGER NOT NULL, sys_EndTimeStamp INTEGER NOT NULL);
CREATE TABLE demo_clists (sys_RespNum INTEGER, list TEXT);
CREATE TABLE demo_design_log (sys_RespNum INTEGER, entry TEXT);
CREATE TABLE demo_history (sys_RespNum INTEGER, entry TEXT);
CREATE TABLE demo_passwords (password TEXT NOT NULL);
CREATE TABLE demo_survey_log (time TEXT, message TEXT, system_error TEXT, form_input TEXT, error_number INTEGER);
