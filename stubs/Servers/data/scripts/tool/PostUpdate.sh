# PostUpdate (Nástroj): nastaví spustitelnost tool.sh.
chmod +x tool.sh
