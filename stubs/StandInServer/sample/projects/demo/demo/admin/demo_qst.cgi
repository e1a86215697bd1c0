# Stand-in for the survey engine's questionnaire of the study "demo": a question a line, name|text.
name|What is your name?
city|Which city do you live in?
