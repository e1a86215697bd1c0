#!/usr/bin/perl
# Stand-in for the survey engine's survey script of a study: GET (?hid_studyname=S) shows the questions of
# ../admin/S_qst.cgi as one page whose form posts back here; POST stores the respondent in ../admin/S.sqlite, a row of
# S_data1 with its answers, status (5 complete, 2 when a question is unanswered, which is also written to S_survey_log),
# start and end time, and shows the thanks page.
use strict;
use warnings;
use DBI;

my $body = $ENV{QUERY_STRING} // '';
read(STDIN, $body, $ENV{CONTENT_LENGTH}) if ($ENV{REQUEST_METHOD} // '') eq 'POST' && $ENV{CONTENT_LENGTH};
my %form = map { my ($k, $v) = map { tr/+/ /r =~ s/%([0-9A-Fa-f]{2})/chr hex $1/ger } split /=/, $_, 2; ($k, $v // '') } split /&/, $body;

my $study = $form{hid_studyname} // '';
die "There is no study '$study'.\n" unless $study =~ /^\w+$/ && -f "../admin/${study}_qst.cgi";
open my $qst, '<', "../admin/${study}_qst.cgi" or die $!;
my @questions = map { /^(\w+)\|(.*?)\r?$/ ? [$1, $2] : () } <$qst>;

print "Content-Type: text/html; charset=utf-8\r\n\r\n";
if (($ENV{REQUEST_METHOD} // '') ne 'POST')
{
    my $start = time;
    print "<html><body><form method=\"post\" action=\"ciwweb.pl\">\n",
        "<input type=\"hidden\" name=\"hid_studyname\" value=\"$study\"><input type=\"hidden\" name=\"hid_start\" value=\"$start\">\n",
        (map { "<p>$_->[1] <input type=\"text\" name=\"$_->[0]\"></p>\n" } @questions),
        "<input type=\"submit\" value=\"Next\"></form></body></html>\n";
    exit;
}

my $db = DBI->connect("dbi:SQLite:dbname=../admin/$study.sqlite", '', '', { RaiseError => 1 });
my @unanswered = grep { ($form{$_->[0]} // '') eq '' } @questions;
my ($respondent) = $db->selectrow_array("SELECT COALESCE(MAX(sys_RespNum), 0) + 1 FROM ${study}_data1");
my @columns = map { $_->[0] } @questions;
$db->do("INSERT INTO ${study}_data1 (sys_RespNum, sys_RespStatus, sys_StartTimeStamp, sys_EndTimeStamp, " . join(', ', @columns) . ') VALUES (' . join(', ', ('?') x (4 + @columns)) . ')',
    undef, $respondent, @unanswered ? 2 : 5, $form{hid_start} || time, time, map { $form{$_} } @columns);
$db->do("INSERT INTO ${study}_survey_log (time, message, system_error, form_input, error_number) VALUES (?, ?, '', ?, 1)",
    undef, scalar localtime, "Respondent $respondent did not answer $_->[0].", $body) for @unanswered;
print "<html><body><p>Thank you. Respondent $respondent is stored.</p></body></html>\n";
