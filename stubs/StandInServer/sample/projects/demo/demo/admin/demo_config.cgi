# Stand-in for the survey engine's settings of the study "demo", a setting a line, name:value.
admin_username:admin
admin_password:demo-admin
respondent_passwords:alpha,beta,gamma
