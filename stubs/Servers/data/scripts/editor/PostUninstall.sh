# PostUninstall (Editor): instalační složka zaniká, značka jde do nadřazené složky.
echo "INSTALLATION_DIR=$INSTALLATION_DIR" > "$(dirname "$INSTALLATION_DIR")/editor-postuninstall.txt"
