#!/bin/bash
# Installs the endpoint agent on a Mac from the package uploaded beside this script.
# Run with sudo: EAInstall.sh <console URI> <account token>
# The package carries the account token in its name: EndpointAgent_[<token>]__.pkg
cd "$(dirname "$0")" || exit 1
NEBULA_URI="$1"
ACCOUNT_TOKEN="$2"
PACKAGE="./EndpointAgent_[${ACCOUNT_TOKEN}]__.pkg"
if [ ! -f "$PACKAGE" ]; then
    echo "Installer package $PACKAGE not found" >&2
    exit 1
fi
echo "Installing $PACKAGE for $NEBULA_URI"
if installer -pkg "$PACKAGE" -target /; then
    echo "The software was successfully installed"
else
    echo "The software could not be installed" >&2
    exit 1
fi
