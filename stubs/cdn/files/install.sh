#!/bin/sh
echo "Setup started"
