#!/usr/bin/env bash
# Readies this machine (as root) for BugReporter under Mono: installs Mono and Xvfb, points the
# tracker's and the mail server's names at this machine, where the stand-ins in stubs/ answer, and
# creates the Windows MIME database key in Mono's registry, which attaching a file reads.
set -e
if ! command -v csharp >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null; then
    apt-get update -q && apt-get install -y -q mono-complete xvfb xauth
fi
grep -q "bugtracker.example" /etc/hosts || echo "127.0.0.1 bugtracker.example mail.example" >> /etc/hosts
csharp -e 'Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"MIME\Database\Content Type\image/png").SetValue("Extension", ".png");'
