// 替身（stand-in）：军团官网 assets/js/data.js 的自备数据，格式与官网一致。
window.SITE_DATA = {
    contact: {
        kook: { url: 'https://kook.vip/standin' },
        qqGroup: { num: '123456789', url: 'https://qm.qq.com/q/standin' },
    },
    layout: {
        NAV_DROPDOWN: {
            authLinks: [
                { label: 'FOX SeAT', href: 'https://seat.almevo.example/' },
                { label: '军团 Wiki', href: 'https://wiki.almevo.example/' },
            ],
            toolLinks: [
                { label: '351 查价', href: 'https://janice.e-351.com/' },
                { label: 'D-Scan 敌对汇报', href: 'https://dscan.info/' },
            ],
        }
    },
};
