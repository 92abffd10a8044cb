#!/bin/bash
# Builds everything (Snarl, its stand-ins, the tests) and runs the tests under Mono, in Xvfb.
# Ends with the line "N passed, N failed".
set -e
cd "$(dirname "$0")"
dotnet build Snarl.slnx -nologo -v:q
out=tests/Snarl.Tests/bin/Debug/net48
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
work=$(mktemp -d)
mkdir -p $work/speech
set +e
(cd $out && MONO_IOMAP=all XDG_CONFIG_HOME=$work/config SNARLOSD_LOG=$work/snarlosd.log \
  MONO_EVENTLOG_TYPE=local:$work/eventlog SPEECH_WAV_DIR=$work/speech \
  xvfb-run -a mono "$runner" Snarl.Tests.dll -noshadow -parallel none -xml $work/results.xml)
rc=$?
set -e
python3 - $work/results.xml <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print(f"{a.get('passed')} passed, {a.get('failed')} failed" + (f", {a.get('skipped')} skipped" if a.get('skipped') != '0' else ""))
PY
exit $rc
