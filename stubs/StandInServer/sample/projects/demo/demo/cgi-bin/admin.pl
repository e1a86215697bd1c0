#!/usr/bin/perl
# Ver 9_4_0
# Stand-in for the survey engine's admin script of a study: answers the desktop app's form posts (studyname, username,
# password, hid_api) as JSON, working on the study's files in ../admin: apply_changes makes the database <study>.sqlite
# from the schema <study>.sql when it is missing and gives its data table a column for each question of <study>_qst.cgi, add_passwords stores the respondent passwords of <study>_config.cgi one a call
# (password_offset is the next one, empty when done), get_survey_log lists <study>_survey_log.
use strict;
use warnings;
use DBI;
use JSON::PP;

sub reply
{
    print "Content-Type: application/json\r\n\r\n", encode_json($_[0]);
    exit;
}

my $body = '';
read(STDIN, $body, $ENV{CONTENT_LENGTH}) if $ENV{CONTENT_LENGTH};
my %form = map { my ($k, $v) = map { tr/+/ /r =~ s/%([0-9A-Fa-f]{2})/chr hex $1/ger } split /=/, $_, 2; ($k, $v // '') } split /&/, $body;

my $study = $form{studyname} // '';
reply({ result => JSON::PP::false, error => "There is no study $study." }) unless $study =~ /^\w+$/ && -f "../admin/${study}_config.cgi";
open my $config_file, '<', "../admin/${study}_config.cgi" or die $!;
my %config = map { /^([^:#]*):(.*?)\r?$/ ? ($1, $2) : () } <$config_file>;
reply({ result => JSON::PP::false, error => 'Wrong admin user name or password.' })
    unless ($form{username} // '') eq $config{admin_username} && ($form{password} // '') eq $config{admin_password};

my $new = !-f "../admin/$study.sqlite";
my $db = DBI->connect("dbi:SQLite:dbname=../admin/$study.sqlite", '', '', { RaiseError => 1, sqlite_allow_multiple_statements => 1 });
my @passwords = split /,/, $config{respondent_passwords} // '';
my $api = $form{hid_api} // '';

# The next respondent password not yet stored, or '' when all are.
sub password_offset
{
    my ($stored) = $db->selectrow_array("SELECT COUNT(*) FROM ${study}_passwords");
    return $stored < @passwords ? "$stored" : '';
}

if ($api eq 'apply_changes')
{
    $db->do(do { local $/; open my $schema, '<', "../admin/$study.sql" or die $!; <$schema> }) if $new;
    my %columns = map { $_->[1] => 1 } @{ $db->selectall_arrayref("PRAGMA table_info(${study}_data1)") };
    open my $qst, '<', "../admin/${study}_qst.cgi" or die $!;
    for (grep { /^(\w+)\|/ && !$columns{$1} } <$qst>)
    {
        my ($question) = /^(\w+)\|/;
        $db->do("ALTER TABLE ${study}_data1 ADD COLUMN $question TEXT");
        $db->do("INSERT INTO ${study}_map (`table`, field) VALUES (1, ?)", undef, $question);
    }
    reply({ result => JSON::PP::true, finished => JSON::PP::true, password_offset => password_offset() });
}
if ($api eq 'add_passwords')
{
    my $offset = $form{password_offset} // '';
    $db->do("INSERT INTO ${study}_passwords (password) VALUES (?)", undef, $passwords[$offset]) if $offset eq password_offset();
    reply({ result => JSON::PP::true, finished => JSON::PP::true, password_offset => password_offset() });
}
if ($api eq 'get_survey_log')
{
    my $items = $db->selectall_arrayref("SELECT time, message, system_error, form_input, error_number FROM ${study}_survey_log", { Slice => {} });
    reply({ result => JSON::PP::true, items => $items });
}
reply({ result => JSON::PP::false, error => "Unknown hid_api $api." });
