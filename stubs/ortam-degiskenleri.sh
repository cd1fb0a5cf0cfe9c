# Stand-in environment settings shared by stubs/ortam.sh and stubs/kopru.sh (sourced; $kok is the repo root).
export ORTAM_PG_PORT=5433
export SUNUCULAR_PG="Host=$kok/.ortam/pg;Port=$ORTAM_PG_PORT;Username=ortam;Pooling=false"
export SUNUCULAR_SSPI_GIRIS='HASTAKABUL\Yonetici'
export KRB5_CONFIG="$kok/stubs/krb5.conf"
export KRB5_KDC_PROFILE="$kok/.ortam/krb5/kdc.conf"
export KRB5_CLIENT_KTNAME="FILE:$kok/.ortam/krb5/istemci.keytab"
export KRB5CCNAME="FILE:$kok/.ortam/krb5/ccache"
export XDG_DATA_HOME="$kok/.ortam/xdg/data"
export XDG_CONFIG_HOME="$kok/.ortam/xdg/config"
export KPS_KAYIT_DOSYASI="$kok/stubs/veri/klinik.json"
# The USS web service stand-in (stubs/Sunucular/Uss): its proxy port and server certificate. stubs/kopru.sh alone sets
# https_proxy (never on builds).
export USS_VEKIL_PORT=3128
export USS_PFX="$kok/.ortam/uss/sunucu.pfx"
export USS_PFX_SIFRE=ortam-uss
