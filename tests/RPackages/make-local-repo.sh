#!/bin/sh
# Builds a small CRAN-like repository in folder $1 (default /tmp/rwizard-cran) for runs of the package menu:
#   $1/src/contrib/PACKAGES(.gz, .rds)  written by tools::write_PACKAGES
#   $1/src/contrib/rwtestpkg_0.1.tar.gz  a tiny source package (one function, one Rd page) made by R CMD build
#   $1/web/packages/rwtestpkg/index.html the package page, linking the source archive as CRAN's page does
#                                        (RPackages.InstallManuals reads it to find the manual archive)
# Point the repository setting (ProgramProperties.Repository) at file://$1.
set -e
REPO=${1:-/tmp/rwizard-cran}
WORK=$(mktemp -d)
mkdir -p "$WORK/rwtestpkg/R" "$WORK/rwtestpkg/man" "$REPO/src/contrib" "$REPO/web/packages/rwtestpkg"
cat > "$WORK/rwtestpkg/DESCRIPTION" <<'D'
Package: rwtestpkg
Version: 0.1
Title: A Tiny Package for the Local Repository
Description: One function, used to try installing, loading and removing packages.
Author: RWizard tests
Maintainer: RWizard tests <tests@localhost>
License: GPL-2
D
echo 'export(rwtest_double)' > "$WORK/rwtestpkg/NAMESPACE"
echo 'rwtest_double <- function(x) 2 * x' > "$WORK/rwtestpkg/R/rwtest.R"
cat > "$WORK/rwtestpkg/man/rwtest_double.Rd" <<'D'
\name{rwtest_double}
\alias{rwtest_double}
\title{Double a Number}
\description{Returns twice its argument.}
\usage{rwtest_double(x)}
\arguments{\item{x}{a numeric vector}}
\value{\code{2 * x}}
D
(cd "$WORK" && R CMD build --no-build-vignettes --no-manual rwtestpkg >/dev/null)
cp "$WORK/rwtestpkg_0.1.tar.gz" "$REPO/src/contrib/"
Rscript -e "tools::write_PACKAGES('$REPO/src/contrib', type = 'source')"
echo '<html><body><a href="../../../src/contrib/rwtestpkg_0.1.tar.gz">rwtestpkg_0.1.tar.gz</a></body></html>' > "$REPO/web/packages/rwtestpkg/index.html"
rm -rf "$WORK"
echo "file://$REPO"
