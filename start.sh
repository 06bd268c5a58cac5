#!/usr/bin/env bash
# 启动客户端：本地 RabbitMQ、平台替身（stubs/Platform，日志 platform.log），然后在 Xvfb 下启动程序。
set -e
cd "$(dirname "$0")"
if ! rabbitmq-diagnostics -q ping >/dev/null 2>&1; then
    rabbitmq-server -detached
    until rabbitmq-diagnostics -q ping >/dev/null 2>&1; do sleep 1; done
fi
dotnet build -nologo -v q stubs/Platform/PlatformStub.csproj
dotnet build -nologo -v q AlnoNoCebWinApp/AlnoNoCebWinApp.csproj
mkdir -p data/import data/export data/receive
mono stubs/Platform/bin/Debug/net48/PlatformStub.exe > platform.log 2>&1 &
trap "kill $! 2>/dev/null" EXIT
sleep 2
MONO_IOMAP=all xvfb-run -a -s "-ac -screen 0 1024x768x24" mono AlnoNoCebWinApp/bin/Debug/net48/Security.exe
